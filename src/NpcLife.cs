/*
 * Runs one NPC's daily life as a Unity component. Update runs every frame. On the network owner it
 * moves the NPC between its day and night posts. It can wander, claim an activity spot (chair,
 * bed, crafting station, fire or training target) or, for guards, chase and attack creatures.
 * Results go into the NPC's ZDO as an act name, act position and an attack counter. Every client
 * then reads those keys in Animate to drive animator parameters, hand props, effects and sounds.
 * Walking uses the game's Pathfinding, then per-step collision detours, an unstick search, ladder
 * climbing and short tweens; a running tween always takes priority over other movement.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimNPCs.UI;

namespace ValheimNPCs
{
    public class NpcLife : MonoBehaviour
    {
        /// <summary>
        /// Keyed by piece instance id. Non-ladders are stored as null so Measure is not rerun for
        /// them. LadderOf clears the whole cache once it holds more than 500 entries.
        /// </summary>
        private static readonly Dictionary<int, Ladder> LadderCache = new Dictionary<int, Ladder>();
        /// <summary>
        /// Radii in metres that Unstick tries in order, nearest first. The search stops at the
        /// first ring that yields any free point.
        /// </summary>
        private static readonly float[] UnstickRings = { 0.6f, 0.9f, 1.2f, 1.6f, 2.1f, 2.7f };
        /// <summary>
        /// Idle loop names. Animate turns each into an "emote_" + name animator parameter, and the
        /// empty entry means no idle loop.
        /// </summary>
        internal static readonly string[] Idles = { "", "sit", "relax", "kneel", "rest", "dance", "vibe", "point", "cheer", "flex", "wave", "headbang" };
        /// <summary>
        /// In Greet, "none" suppresses the greeting gesture and an empty value falls back to
        /// "wave".
        /// </summary>
        internal static readonly string[] GreetAnims = { "none", "", "bow", "thumbsup", "comehere", "cheer", "point", "laugh", "blowkiss", "flex", "challenge", "toast" };
        /// <summary>
        /// Yaw offsets in degrees that Step tries in order. Straight ahead comes first, then
        /// alternating sides, widening up to a full turn back at 180.
        /// </summary>
        private static readonly float[] Detours = { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 145f, -145f, 180f };
        /// <summary>
        /// Shared result buffer for every OverlapSphereNonAlloc call in this class, across all
        /// instances. Colliders beyond 128 are dropped, and the contents are only valid until the
        /// next overlap query.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Scratch sets for Pick, cleared at the start of each call. PickSeen keeps one candidate
        /// per piece, and WeightedIndex reads PickCands.
        /// </summary>
        private static readonly HashSet<Component> PickSeen = new HashSet<Component>();
        private static readonly List<KeyValuePair<Component, Collider>> PickCands = new List<KeyValuePair<Component, Collider>>();
        /// <summary>
        /// Local axes used to probe the four sides of a target piece.
        /// </summary>
        private static readonly Vector3[] Sides = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        /// <summary>
        /// Repeated entries weight FireMood's random draw. A bonfire gives 3 in 7 sit, 2 in 7 drink
        /// and 2 in 7 dance.
        /// </summary>
        private static readonly string[] PartyMoods = { "fire_sit", "fire_sit", "fire_sit", "fire_drink", "fire_drink", "fire_dance", "fire_dance" };
        /// <summary>
        /// A plain fire gives 3 in 4 sit and 1 in 4 drink, and never dance.
        /// </summary>
        private static readonly string[] WarmMoods = { "fire_sit", "fire_sit", "fire_sit", "fire_drink" };
        /// <summary>
        /// Shared across all NPCs. Bathing adds or removes this NPC's VisEquipment, and OnDestroy
        /// removes it.
        /// </summary>
        internal static readonly HashSet<VisEquipment> Bathers = new HashSet<VisEquipment>();
        /// <summary>
        /// Harmony field accessor for the private right-hand item instance, so HandProp can hide
        /// the held item while a prop is shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Emotes that are one-shot triggers. While one of them is the idle loop, Animate re-fires
        /// it every 8 to 15 seconds.
        /// </summary>
        private static readonly HashSet<string> Gestures = new HashSet<string>
            { "point", "cheer", "flex", "wave", "thumbsup", "headbang", "laugh", "bow", "challenge" };
        /// <summary>
        /// ZDO keys for the attack animation name, a running attack counter and the aim point.
        /// Other clients detect a new attack only by the counter changing.
        /// </summary>
        private const string KAtk = "vnpc_atk";
        private const string KAtkN = "vnpc_atkn";
        private const string KAtkTo = "vnpc_atkto";
        /// <summary>
        /// Metres per second used by Step while chasing a foe, in place of WalkSpeed.
        /// </summary>
        private const float RunSpeed = 4.2f;
        private const string Dummy = "piece_TrainingDummy";
        private const string ArcheryTarget = "piece_ArcheryTarget";
        // Treino: só o boneco e o alvo de arco.
        private const int MaxSummons = 2;
        /// <summary>
        /// Seconds a summoned creature lives before ExpireSummons destroys it.
        /// </summary>
        private const float SummonLife = 60f;
        /// <summary>
        /// Set only while chasing an out-of-reach foe; switches Step to RunSpeed and faster
        /// acceleration.
        /// </summary>
        private bool _running;
        private bool _fighting;
        /// <summary>
        /// Current target. Rescanned at most every 0.5 seconds.
        /// </summary>
        private Character _foe;
        private float _nextScan;
        private float _nextSwing;
        private float _hitAt;
        /// <summary>
        /// Last foe position used as the path goal. It is moved only when the foe has shifted more
        /// than 1.5 m, to avoid repathing every frame.
        /// </summary>
        private Vector3 _chaseGoal;
        /// <summary>
        /// Last seen value of the attack counter. -1 means not yet read, so the first value only
        /// syncs and plays nothing.
        /// </summary>
        private int _atkSeen = -1;
        /// <summary>
        /// Advances through chained melee animations (suffix 0, 1, 2, ...).
        /// </summary>
        private int _combo;
        /// <summary>
        /// Cache keys for CurrentWeapon: left item hash, right item hash and body version.
        /// </summary>
        private int _weaponL = -1;
        private int _weaponR = -1;
        private int _weaponBody = -1;
        private Weapon _weapon;
        /// <summary>
        /// Damage computed at swing time, applied by ApplyPendingHit once _hitAt passes.
        /// </summary>
        private HitData _pendingHit;
        private Character _pendingFoe;
        /// <summary>
        /// A foe that could not be reached for 20 seconds. FindFoe skips it until _ignoreUntil.
        /// </summary>
        private Character _ignored;
        private float _ignoreUntil;
        /// <summary>
        /// Time the current chase began. 0 means no chase is running.
        /// </summary>
        private float _chaseSince;
        private float _nextSummon;
        /// <summary>
        /// Each summoned object with its spawn time, used for the live cap and the lifetime check.
        /// </summary>
        private readonly List<KeyValuePair<GameObject, float>> _summons = new List<KeyValuePair<GameObject, float>>();
        internal const string KGuardRadius = "vnpc_gradius";
        internal const string KGuardArea = "vnpc_garea";
        /// <summary>
        /// Resolved attack data for the NPC's current equipment or creature body. Shared is the
        /// item data whose attack drives animation and damage, and Ammo is arrow data added to bow
        /// damage. Bolt is the projectile prefab shown for magic shots. Summon is a creature prefab
        /// spawned instead of shooting. Range is the reach in metres.
        /// </summary>
        private struct Weapon
        {
            public ItemDrop.ItemData.SharedData Shared;
            public ItemDrop.ItemData.SharedData Ammo;
            public bool Bow;
            public bool Magic;
            public GameObject Bolt;
            public GameObject Summon;
            public float Range;
            public bool Ranged => Bow || Magic;
        }

        /// <summary>
        /// Bottom and Top are standing points on the ground just beyond each end. Up is the
        /// horizontal direction from the low end to the high end, and the NPC faces it while
        /// climbing.
        /// </summary>
        private sealed class Ladder
        {
            public Vector3 Bottom;
            public Vector3 Top;
            public Vector3 Up;
        }

        /// <summary>
        /// In-progress ladder use. Climbing is false while walking to the start point. T runs from
        /// 0 to 1 along From→end. Since is the start time for the 25 second give-up, and Id marks
        /// the piece as bad on failure.
        /// </summary>
        private sealed class Climb
        {
            public int Id;
            public Ladder L;
            public bool Ascend;
            public bool Climbing;
            public float T;
            public float Since;
            public Vector3 From;
        }

        /// <summary>
        /// A claimed activity place. Approach is where the NPC walks to, and Attach, when set, is a
        /// transform it snaps to and follows, such as a seat or bed spawn point. Face is the point
        /// to turn toward on arrival. Act is the act name published to the ZDO. Night records which
        /// mode picked it. Until is the end of the stay for day spots.
        /// </summary>
        private class Spot
        {
            public Component Target;
            public Transform Attach;
            public Vector3 Approach;
            public Vector3 Face;
            public string Act;
            public bool Arrived;
            public bool Night;
            public bool Party;
            public float Until;
        }

        /// <summary>
        /// Stable hashes of the ZDO key strings, computed once so per-frame ZDO reads avoid
        /// rehashing.
        /// </summary>
        private static class Hashes
        {
            internal static readonly int Day = StringExtensionMethods.GetStableHashCode(KDay);
            internal static readonly int Night = StringExtensionMethods.GetStableHashCode(KNight);
            internal static readonly int HasNight = StringExtensionMethods.GetStableHashCode(KHasNight);
            internal static readonly int Wander = StringExtensionMethods.GetStableHashCode(KWander);
            internal static readonly int Open = StringExtensionMethods.GetStableHashCode(KOpen);
            internal static readonly int Close = StringExtensionMethods.GetStableHashCode(KClose);
            internal static readonly int Idle = StringExtensionMethods.GetStableHashCode(KIdle);
            internal static readonly int Greet = StringExtensionMethods.GetStableHashCode(KGreet);
            internal static readonly int GreetAnim = StringExtensionMethods.GetStableHashCode(KGreetAnim);
            internal static readonly int Auto = StringExtensionMethods.GetStableHashCode(KAuto);
            internal static readonly int AutoRadius = StringExtensionMethods.GetStableHashCode(KAutoRadius);
            internal static readonly int Act = StringExtensionMethods.GetStableHashCode(KAct);
            internal static readonly int ActPos = StringExtensionMethods.GetStableHashCode(KActPos);
            internal static readonly int ActTgt = StringExtensionMethods.GetStableHashCode(KActTgt);
            internal static readonly int GuardRadius = StringExtensionMethods.GetStableHashCode(KGuardRadius);
            internal static readonly int GuardArea = StringExtensionMethods.GetStableHashCode(KGuardArea);
            internal static readonly int Atk = StringExtensionMethods.GetStableHashCode(KAtk);
            internal static readonly int AtkN = StringExtensionMethods.GetStableHashCode(KAtkN);
            internal static readonly int AtkTo = StringExtensionMethods.GetStableHashCode(KAtkTo);
            internal static readonly int LeftItem = StringExtensionMethods.GetStableHashCode("LeftItem");
            internal static readonly int RightItem = StringExtensionMethods.GetStableHashCode("RightItem");
        }

        /// <summary>
        /// Combined left/right item hashes from the last EndAttackAnim call. A change aborts the
        /// running attack animation.
        /// </summary>
        private int _armsSeen;
        /// <summary>
        /// Time to fire attack_abort for looping or magic attacks. -1 means none is pending.
        /// </summary>
        private float _abortAt = -1f;
        /// <summary>
        /// Weapon and point for the impact effect scheduled by AttackAnim. -1 means none is
        /// pending.
        /// </summary>
        private Weapon _impact;
        private Vector3 _impactPoint;
        private float _impactAt = -1f;
        private const float ClimbSpeed = 1.1f;
        /// <summary>
        /// Ladder piece ids that failed, mapped to the time until which FindLadder ignores them.
        /// </summary>
        private readonly Dictionary<int, float> _badLadder = new Dictionary<int, float>();
        private Climb _climb;
        private float _nextLadder;
        /// <summary>
        /// Stuck detection in WalkTo: where the NPC was when the current stillness window began,
        /// when that began, and when WalkTo was last called.
        /// </summary>
        private Vector3 _stuckPos;
        private float _stuckSince;
        private float _stuckCall;
        internal const string KDay = "vnpc_daypos";
        internal const string KNight = "vnpc_nightpos";
        internal const string KHasNight = "vnpc_hasnight";
        internal const string KWander = "vnpc_wander";
        // Horário: aberto entre open e close; se são iguais, dorme das 22h às 6h
        internal const string KOpen = "vnpc_open";
        internal const string KClose = "vnpc_close";
        internal const string KIdle = "vnpc_idle";
        internal const string KGreet = "vnpc_greet";
        internal const string KGreetAnim = "vnpc_greetanim";
        internal const string KAuto = "vnpc_auto";
        internal const string KAutoRadius = "vnpc_autor";
        internal const string KAct = "vnpc_act";
        internal const string KActPos = "vnpc_actpos";
        internal const string KActTgt = "vnpc_acttgt";
        internal const string BathTag = "|bath";
        private const string TankardPrefab = "Tankard_dvergr";
        // Andar 1.6 m/s, fala a até 5 m, fica 12 s sem repetir
        private const float WalkSpeed = 1.6f;
        private const float GreetDistance = 5f;
        private const float GreetLeave = 8f;
        private const float GreetCooldown = 12f;
        private const float LookRange = 6f;
        /// <summary>
        /// _npc and _anim are set in Start. _anim is replaced in SyncBody whenever the NPC's body
        /// changes.
        /// </summary>
        private NpcComponent _npc;
        private Animator _anim;
        private Vector3 _lastPos;
        private float _lastGreet = -1000f;
        /// <summary>
        /// Name of the idle or fire loop emote currently switched on. Empty means none.
        /// </summary>
        private string _loopOn = "";
        private Vector3 _wanderTarget;
        private bool _walking;
        private bool _hasWander;
        /// <summary>
        /// Next time a new wander target may be chosen.
        /// </summary>
        private float _nextWander;
        /// <summary>
        /// Next time a gesture loop is re-triggered.
        /// </summary>
        private float _nextOneshot;
        /// <summary>
        /// Smoothed observed speed from actual displacement. It drives forward_speed on every
        /// client, not just the owner.
        /// </summary>
        private float _speed;
        /// <summary>
        /// True after a greeting until the local player moves beyond GreetLeave. This keeps one
        /// greeting per approach.
        /// </summary>
        private bool _playerNear;
        private string _greetAnim;
        private float _greetAt;
        private float _greetUntil;
        private float _faceUntil;

        /// <summary>
        /// Index of the next waypoint in _path, consecutive pathfinding failures, and the goal the
        /// path was built for.
        /// </summary>
        private int _pathIndex;
        private int _pathFails;
        private Vector3 _pathGoal;
        /// <summary>
        /// Fallback post for auto NPCs without a stored day position: the first position seen by
        /// Move.
        /// </summary>
        private Vector3 _origin;
        /// <summary>
        /// Position and time of the last 0.5 m of progress. WalkPath uses them to drop a path after
        /// 3 seconds without progress.
        /// </summary>
        private Vector3 _lastProgressPos;
        private float _wanderSince;
        /// <summary>
        /// Speed Step actually moves at. It accelerates toward a target and Update decays it to
        /// zero when not walking.
        /// </summary>
        private float _curSpeed;
        /// <summary>
        /// Set when pathfinding fails but the goal is within 12 m, letting WalkPath step straight
        /// at it.
        /// </summary>
        private bool _direct;
        /// <summary>
        /// Delays a guard's first training pick by 90 to 240 seconds after first entering
        /// Activities.
        /// </summary>
        private bool _guardStarted;
        /// <summary>
        /// Earliest time for a repath. A path is also treated as stale 4 seconds after this.
        /// </summary>
        private float _nextPath;
        private float _lastProgress;
        private static int _solidMask;
        /// <summary>
        /// After every detour in Step is blocked, stepping pauses until this time.
        /// </summary>
        private float _stepBlockedUntil;
        private static int _bodyMask;
        /// <summary>
        /// The owner only runs Move while some player is within 80 m, rechecked every 2 seconds.
        /// </summary>
        private float _nextAwakeCheck;
        private bool _awake;
        /// <summary>
        /// Body version last applied by SyncBody. -1 forces the first sync.
        /// </summary>
        private int _bodyVersion = -1;
        private readonly List<Vector3> _path = new List<Vector3>();

        private Spot _spot;
        /// <summary>
        /// When the current spot was claimed; walking to it gives up after 25 seconds.
        /// </summary>
        private float _spotStart;
        /// <summary>
        /// When the NPC first came within 1.3 m of the approach point without arriving; after 1.2
        /// seconds it counts as arrived.
        /// </summary>
        private float _nearSince;
        /// <summary>
        /// Next time a fire spot's mood is re-rolled.
        /// </summary>
        private float _nextMood;
        /// <summary>
        /// Target of the previous pick. Pick avoids choosing it again while other candidates
        /// remain.
        /// </summary>
        private Component _lastTarget;
        private float _nextPick;
        private static int _pieceMask;
        /// <summary>
        /// Next time EscapeEnclosure may run; limits it to once every 3 seconds.
        /// </summary>
        private float _nextEscape;
        /// <summary>
        /// Targets that could not be reached, mapped to the time until which Pick ignores them.
        /// </summary>
        private readonly Dictionary<Component, float> _skip = new Dictionary<Component, float>();

        /// <summary>
        /// Scripted move from _tweenFrom to _tweenTo, or to _tweenFollow's live pose when that is
        /// set, with _tweenDone called at the end. While it runs, Move does nothing else.
        /// </summary>
        private bool _tweening;
        private float _tweenStart;
        private float _tweenTime;
        private Vector3 _tweenFrom;
        private Vector3 _tweenTo;
        private Quaternion _tweenRotFrom;
        private Quaternion _tweenRotTo;
        private Transform _tweenFollow;
        private Action _tweenDone;
        /// <summary>
        /// Cached result of SomeoneClose, refreshed every 0.5 seconds.
        /// </summary>
        private float _nextCloseCheck;
        private bool _close;

        /// <summary>
        /// Station found near the craft position, with flags that pick the hand prop and forge
        /// strike effects.
        /// </summary>
        private CraftingStation _workStation;
        private bool _atCauldron;
        private bool _atForge;
        private float _nextStrike;
        private Vector3 _workAt;
        /// <summary>
        /// Crafting station use is poked at most every 0.5 seconds, and forge effects play every
        /// 1.6 to 2.6 seconds.
        /// </summary>
        private float _nextWorkSound;
        private VisEquipment _vis;
        /// <summary>
        /// Prop instance parented to the right hand, and the prefab name it was made from.
        /// </summary>
        private GameObject _prop;
        private string _propName = "";
        /// <summary>
        /// A sip while seated shows the tankard until this time.
        /// </summary>
        private float _tankardUntil;
        private float _nextSip;
        /// <summary>
        /// Act currently applied to animator parameters by Activity.
        /// </summary>
        private string _actOn = "";
        /// <summary>
        /// Parameter name→type map for the animator controller it was built from. HasParam rebuilds
        /// it when the controller changes.
        /// </summary>
        private Dictionary<string, AnimatorControllerParameterType> _params;
        private RuntimeAnimatorController _paramsOf;
        private NpcLookIK _lookIK;
        private float _nextLookScan;
        private Player _lookAt;

        internal bool FacingGreet => Time.time < _faceUntil;
        internal bool Walking => _walking || _speed > 0.2f;
        /// <summary>
        /// True while an act is applied, or while the act is a fire, training or fight state. Greet
        /// then skips its gesture.
        /// </summary>
        internal bool Occupied => _actOn.Length > 0 || _atFire;
        private bool _atFire;

        private bool IsGuard => _npc != null && _npc.Function == NpcComponent.RoleGuard;

        /// <summary>
        /// Stored radius with a default of 20 m, clamped to 5–60. A stored 100 gives 60.
        /// </summary>
        internal static float GuardRadius(ZDO z)
        {
            return Mathf.Clamp(z.GetFloat(Hashes.GuardRadius, 20f), 5f, 60f);
        }

        /// <summary>
        /// Territory bounds apply only when the guard-area flag is 1. Otherwise the circle around
        /// the post is used.
        /// </summary>
        private static bool InArea(ZDO z, Vector3 post, Vector3 pos, float extra)
        {
            var territory = z.GetInt(Hashes.GuardArea, 0) == 1 ? Client.TerritoryAt(post) : null;
            return InArea(territory, GuardRadius(z), post, pos, extra);
        }

        /// <summary>
        /// Without territory the test is a flat circle of radius plus extra, for example 20 + 8 =
        /// 28 m. With territory the position must be inside it, or within extra of the post only,
        /// so the radius is ignored.
        /// </summary>
        private static bool InArea(TerritoryData terr, float radius, Vector3 post, Vector3 pos, float extra)
        {
            if (terr == null) return Flat(pos - post) <= radius + extra;
            return TerritoryRules.Inside(terr, pos) || Flat(pos - post) <= extra;
        }

        /// <summary>
        /// Rebuilds the weapon only when either hand's item or the body version changed. The result
        /// is cached in _weapon.
        /// </summary>
        private Weapon CurrentWeapon(ZDO z)
        {
            int left = z.GetInt(Hashes.LeftItem, 0);
            int right = z.GetInt(Hashes.RightItem, 0);
            var body = _npc.Body;
            int version = body.Version;
            if (left == _weaponL && right == _weaponR && version == _weaponBody) return _weapon;
            _weaponL = left;
            _weaponR = right;
            _weaponBody = version;
            // Humans use their equipped items. Creature bodies use the attack from their own
            // prefab.
            _weapon = body.Human ? WeaponOf(z) : CreatureWeapon(body);
            return _weapon;
        }

        /// <summary>
        /// The creature's attack counts as a bow when its item type is Bow or its attack is a
        /// projectile. A bow shoots wood arrows at 22 m. Melee reach is the attack range times body
        /// scale, clamped to 1.5–8, so 2 m at scale 1.5 gives 3 m.
        /// </summary>
        private static Weapon CreatureWeapon(NpcBody body)
        {
            var w = new Weapon { Shared = NpcBody.AttackOf(body.Prefab) };
            if (w.Shared == null) return w;
            w.Bow = w.Shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                w.Shared.m_attack.m_attackType == Attack.AttackType.Projectile;
            if (w.Bow) w.Ammo = SharedOf("ArrowWood");
            w.Range = w.Bow ? 22f : Mathf.Clamp(w.Shared.m_attack.m_attackRange * body.Scale, 1.5f, 8f);
            return w;
        }

        /// <summary>
        /// The left-hand bow is checked first. Next the right item is tried as magic, then as a
        /// melee item with an attack animation. Otherwise the unarmed attack is used. Melee reach
        /// is clamped to 1.6–3 m, or 1.8 m when no attack data exists.
        /// </summary>
        private static Weapon WeaponOf(ZDO z)
        {
            var w = default(Weapon);
            var left = Shared(z.GetInt(Hashes.LeftItem, 0));
            if (left != null && left.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                w.Shared = left;
                w.Bow = true;
                w.Ammo = SharedOf("ArrowWood");
                w.Range = 22f;
                return w;
            }
            var right = Shared(z.GetInt(Hashes.RightItem, 0));
            if (MagicOf(right, ref w)) return w;
            w.Shared = right != null && right.m_attack != null && !string.IsNullOrEmpty(right.m_attack.m_attackAnimation)
                ? right : SharedOf("PlayerUnarmed");
            w.Range = w.Shared != null && w.Shared.m_attack != null
                ? Mathf.Clamp(w.Shared.m_attack.m_attackRange, 1.6f, 3f) : 1.8f;
            return w;
        }

        /// <summary>
        /// Counts an item as magic when its attack, or the projectile it fires, leads to a spawned
        /// creature (a summon). With no summon it must be a projectile attack with a Projectile
        /// component. Summoners get 12 m range and no bolt. Bolt casters get 18 m.
        /// </summary>
        private static bool MagicOf(ItemDrop.ItemData.SharedData item, ref Weapon w)
        {
            Attack attack = item != null ? item.m_attack : null;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
            GameObject projectile = attack.m_attackProjectile;
            Projectile proj = projectile != null ? projectile.GetComponent<Projectile>() : null;
            GameObject summon = CreatureIn(attack.m_spawnOnTrigger, 0);
            if (summon == null && proj != null)
            {
                summon = CreatureIn(proj.m_spawnOnHit, 0);
                if (summon == null && proj.m_randomSpawnOnHit != null)
                {
                    foreach (var candidate in proj.m_randomSpawnOnHit)
                        if ((summon = CreatureIn(candidate, 0)) != null) break;
                }
            }
            // No summon and no projectile: not magic, and w stays untouched for the melee path.
            if (summon == null && (attack.m_attackType != Attack.AttackType.Projectile || proj == null))
                return false;
            w.Shared = item;
            w.Magic = true;
            w.Bolt = summon == null ? projectile : null;
            w.Summon = summon;
            w.Range = summon != null ? 12f : 18f;
            return true;
        }

        /// <summary>
        /// Depth-first search for the first object carrying a Character. It reads each component's
        /// public m_spawnPrefab field by reflection, whether that holds one object, an array or any
        /// enumerable. Depth stops at 2 levels below the start.
        /// </summary>
        private static GameObject CreatureIn(GameObject go, int depth)
        {
            if (go == null || depth > 2) return null;
            if (go.GetComponent<Character>() != null) return go;
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp == null) continue;
                var field = comp.GetType().GetField("m_spawnPrefab");
                if (field == null) continue;
                object value = field.GetValue(comp);
                if (value is GameObject single)
                {
                    var found = CreatureIn(single, depth + 1);
                    if (found != null) return found;
                }
                if (value is GameObject[] many)
                {
                    foreach (var entry in many)
                    {
                        var found = CreatureIn(entry, depth + 1);
                        if (found != null) return found;
                    }
                }
                if (value is System.Collections.IEnumerable list && !(value is string))
                {
                    foreach (object entry in list)
                    {
                        if (entry is GameObject element)
                        {
                            var found = CreatureIn(element, depth + 1);
                            if (found != null) return found;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hash 0 means an empty slot. A hash with no matching prefab in ObjectDB also yields null.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(int hash)
        {
            if (hash == 0 || ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (prefab == null) return null;
            return prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }

        private static ItemDrop.ItemData.SharedData SharedOf(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null) return null;
            return go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }

        /// <summary>
        /// Picks the nearest eligible creature measured from the NPC. Eligibility is checked
        /// against the post's area with no extra margin. Players, dead, tamed and temporarily
        /// ignored characters are skipped, as are the listed friendly factions.
        /// </summary>
        private Character FindFoe(ZDO z, Vector3 post)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            var me = transform.position;
            var territory = z.GetInt(Hashes.GuardArea, 0) == 1 ? Client.TerritoryAt(post) : null;
            float radius = GuardRadius(z);
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsDead() || ch.IsTamed()) continue;
                if (ch == _ignored && Time.time < _ignoreUntil) continue;
                switch (ch.m_faction)
                {
                    case Character.Faction.Players:
                    case Character.Faction.Boss:
                    case Character.Faction.Dverger:
                    case Character.Faction.PlayerSpawned:
                    case Character.Faction.TrainingDummy:
                        continue;
                    // Passive animals count only while their MonsterAI has a target creature.
                    case Character.Faction.AnimalsVeg:
                        var ai = ch.GetBaseAI() as MonsterAI;
                        if (ai == null || ai.GetTargetCreature() == null) continue;
                        break;
                }
                var pos = ch.transform.position;
                if (!InArea(territory, radius, post, pos, 0f)) continue;
                float d = (pos - me).sqrMagnitude;
                if (d >= bestDist) continue;
                bestDist = d;
                best = ch;
            }
            return best;
        }

        /// <summary>
        /// Returns true when guard duty controls this frame, in which case Move does nothing else.
        /// A false return leaves the NPC to its normal routine. A pending hit is applied first so a
        /// swing's delayed damage lands even if the fight ends this frame.
        /// </summary>
        private bool GuardTick(ZDO z, Vector3 post)
        {
            ApplyPendingHit();
            if (CurrentWeapon(z).Shared == null)
            {
                if (_fighting) StopFight(z);
                return false;
            }
            // Rescan every 0.5 seconds, but only when the foe is gone, dead, or more than 8 m
            // outside the area. Otherwise the NPC stays locked on.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.5f;
                if (_foe == null || _foe.IsDead() || !InArea(z, post, _foe.transform.position, 8f))
                {
                    var found = FindFoe(z, post);
                    // A new foe restarts the chase timer.
                    if (found != _foe) _chaseSince = 0f;
                    _foe = found;
                }
            }
            if (_foe == null)
            {
                if (_fighting) StopFight(z);
                return false;
            }
            // Entering combat drops any activity spot, cancels tweens and publishes "fight" so
            // other clients and Animate know.
            if (!_fighting)
            {
                if (_spot != null) Release(z);
                _tweening = false;
                _fighting = true;
                _chaseGoal = Vector3.zero;
                z.Set(Hashes.Act, "fight");
            }
            var weapon = CurrentWeapon(z);
            var foePos = _foe.transform.position;
            float foeRadius = _foe.GetRadius();
            // Reach is the flat gap to the foe's surface. Melee gets 0.4 m slack, and ranged
            // weapons also need a clear line unless summoning. Example: sword reach 2.5, foe
            // radius 0.5, distance 3.2, so 2.7 ≤ 2.9 and the foe is in reach.
            bool inReach = Flat(foePos - transform.position) - foeRadius <= weapon.Range + (weapon.Ranged ? 0f : 0.4f)
                && (!weapon.Ranged || weapon.Summon != null || ClearShot(_foe.GetCenterPoint()));
            if (!inReach)
            {
                // 20 seconds without reach gives up on this foe and ignores it for 15 seconds, so
                // FindFoe can choose another.
                if (_chaseSince <= 0f) _chaseSince = Time.time;
                else if (Time.time - _chaseSince > 20f)
                {
                    _ignored = _foe;
                    _ignoreUntil = Time.time + 15f;
                    _foe = null;
                    _chaseSince = 0f;
                    return true;
                }
                _running = true;
                // 2.25 is 1.5 m squared. The goal follows the foe only after it has moved that
                // far.
                if ((foePos - _chaseGoal).sqrMagnitude > 2.25f) _chaseGoal = foePos;
                // Stops at 70% of ranged reach or 80% of melee reach, plus the foe radius, so the
                // NPC ends up inside reach.
                WalkTo(_chaseGoal, (weapon.Ranged ? weapon.Range * 0.7f : weapon.Range * 0.8f) + foeRadius);
                return true;
            }
            _chaseSince = 0f;
            _running = false;
            _walking = false;
            Face(foePos);
            if (weapon.Summon != null)
            {
                SummonTick(z, weapon);
                return true;
            }
            // Swing interval: bow 2–2.8 seconds, magic 2.4–3.2 seconds, melee 1.1–1.6 seconds.
            if (Time.time >= _nextSwing)
            {
                _nextSwing = Time.time + (weapon.Bow ? UnityEngine.Random.Range(2f, 2.8f)
                    : weapon.Magic ? UnityEngine.Random.Range(2.4f, 3.2f)
                    : UnityEngine.Random.Range(1.1f, 1.6f));
                Swing(z, weapon, _foe, _foe.GetCenterPoint(), true);
            }
            return true;
        }

        /// <summary>
        /// Summoners keep at most MaxSummons alive and cast every 8 to 12 seconds. Each cast spawns
        /// 1.8 m ahead with up to 1.5 m sideways offset, snapped to ground. The Swing call only
        /// broadcasts the cast animation and deals no damage.
        /// </summary>
        private void SummonTick(ZDO z, Weapon w)
        {
            if (_summons.Count >= MaxSummons || Time.time < _nextSummon) return;
            _nextSummon = Time.time + UnityEngine.Random.Range(8f, 12f);
            var side = transform.right * UnityEngine.Random.Range(-1.5f, 1.5f);
            var spawn = transform.position + transform.forward * 1.8f + side;
            spawn.y = GroundAt(spawn, transform.position.y + 1f, 3f);
            Swing(z, w, null, spawn, false);
            try
            {
                var summoned = Instantiate(w.Summon, spawn, transform.rotation);
                var ch = summoned.GetComponent<Character>();
                // Summons are tamed so FindFoe and other guards do not treat them as foes.
                if (ch != null && !ch.IsTamed()) ch.SetTamed(true);
                _summons.Add(new KeyValuePair<GameObject, float>(summoned, Time.time));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Guarda: invocação: " + e.Message);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift unvisited entries. Destroyed or dead summons
        /// are dropped from the list without further action.
        /// </summary>
        private void ExpireSummons(bool all)
        {
            for (int i = _summons.Count - 1; i >= 0; i--)
            {
                var go = _summons[i].Key;
                var ch = go != null ? go.GetComponent<Character>() : null;
                if (go == null || ch != null && ch.IsDead())
                {
                    _summons.RemoveAt(i);
                    continue;
                }
                if (all || Time.time - _summons[i].Value > SummonLife)
                {
                    // Summons past their 60 s life, or all of them when all is set, are destroyed
                    // over the network after this client takes ownership.
                    var view = go.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && ZNetScene.instance != null)
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                    _summons.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Act is cleared only if it is still "fight", so an act set by something else is kept.
        /// </summary>
        private void StopFight(ZDO z)
        {
            _fighting = false;
            _running = false;
            _foe = null;
            _chaseSince = 0f;
            if (z.GetString(Hashes.Act, "") == "fight") z.Set(Hashes.Act, "");
        }

        /// <summary>
        /// Turns only around the vertical axis, easing by deltaTime×8 per frame. Targets within 0.1
        /// m horizontally are ignored so LookRotation never gets a zero vector.
        /// </summary>
        private void Face(Vector3 at)
        {
            var dir = at - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized), Time.deltaTime * 8f);
        }

        /// <summary>
        /// Casts from 1.5 m above the feet against BodyMask, which has no terrain layer, so terrain
        /// never blocks the shot. The ray stops 0.6 m short so a surface right at the aim point
        /// does not count.
        /// </summary>
        private bool ClearShot(Vector3 to)
        {
            var from = transform.position + Vector3.up * 1.5f;
            var dir = to - from;
            return !Physics.Raycast(from, dir.normalized, dir.magnitude - 0.6f, BodyMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Broadcasts the attack through the ZDO so every client's AttackAnim plays it. With damage
        /// set and a target given, a hit is built from the item's damages, with arrow damage added
        /// for bows. It lands after the travel time in ApplyPendingHit, not immediately.
        /// </summary>
        private void Swing(ZDO z, Weapon w, Character target, Vector3 point, bool damage)
        {
            Attack attack = w.Shared != null ? w.Shared.m_attack : null;
            if (attack == null) return;
            string anim = attack.m_attackAnimation;
            // Melee chains cycle their suffix: with 3 chain levels, successive swings use anim0,
            // anim1, anim2, anim0 and so on.
            if (!w.Ranged && attack.m_attackChainLevels > 1)
                anim += (_combo++ % attack.m_attackChainLevels).ToString();
            z.Set(Hashes.Atk, anim);
            z.Set(Hashes.AtkTo, point);
            // The counter change, not the name, is what signals a new attack. A repeated identical
            // swing still replays.
            z.Set(Hashes.AtkN, z.GetInt(Hashes.AtkN, 0) + 1, false);
            if (!damage || target == null) return;
            var hit = new HitData
            {
                m_damage = w.Shared.m_damages.Clone(),
                m_point = point,
                m_dir = (point - transform.position).normalized,
                m_pushForce = w.Shared.m_attackForce,
                m_skill = w.Shared.m_skillType,
                m_toolTier = (short)w.Shared.m_toolTier
            };
            if (w.Bow && w.Ammo != null) hit.m_damage.Add(w.Ammo.m_damages, 1);
            _pendingHit = hit;
            _pendingFoe = target;
            // A new swing overwrites any hit still pending.
            _hitAt = Time.time + TravelTime(w, transform.position, point);
        }

        /// <summary>
        /// Seconds until impact. A bow shot 20 m away lands in 0.45 + 20/40 = 0.95 seconds. Magic
        /// bolts travel slower at 25 m/s after 0.55 seconds. Everything else lands after 0.4
        /// seconds.
        /// </summary>
        private static float TravelTime(Weapon w, Vector3 from, Vector3 to)
        {
            if (w.Bow) return 0.45f + Vector3.Distance(from, to) / 40f;
            if (w.Magic && w.Bolt != null) return 0.55f + Vector3.Distance(from, to) / 25f;
            return 0.4f;
        }

        /// <summary>
        /// Fields are cleared before Damage so an exception cannot make the hit repeat. The hit
        /// point moves to the foe's current centre, since it may have moved during travel.
        /// </summary>
        private void ApplyPendingHit()
        {
            if (_pendingHit == null || Time.time < _hitAt) return;
            var foe = _pendingFoe;
            var hit = _pendingHit;
            _pendingHit = null;
            _pendingFoe = null;
            if (foe == null || foe.IsDead()) return;
            hit.m_point = foe.GetCenterPoint();
            try
            {
                foe.Damage(hit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Guarda: " + e.Message);
            }
        }

        /// <summary>
        /// Matches a training piece to the weapon: melee uses the dummy from 1.2 m, and ranged uses
        /// the archery target. Summoners never train.
        /// </summary>
        private Spot TrainSpot(Collider col)
        {
            var piece = col.GetComponentInParent<Piece>();
            if (piece == null) return null;
            string name = Utils.GetPrefabName(piece.gameObject);
            var weapon = CurrentWeapon(_npc.Zdo);
            if (weapon.Summon != null) return null;
            bool ranged = weapon.Ranged;
            if (!ranged && name.Equals(Dummy, StringComparison.OrdinalIgnoreCase))
                return Beside(piece, piece.transform.position, 1.2f, "train");
            if (ranged && name.Equals(ArcheryTarget, StringComparison.OrdinalIgnoreCase))
                return RangeSpot(piece);
            return null;
        }

        /// <summary>
        /// Tries 10, 7 and then 5 m in front of and behind the target's local forward. A stand
        /// point counts only if it is free and the sightline from eye height reaches the target
        /// piece, or hits nothing.
        /// </summary>
        private Spot RangeSpot(Piece target)
        {
            var aim = target.transform.position + Vector3.up * 1f;
            foreach (float dist in new[] { 10f, 7f, 5f })
            {
                foreach (var side in new[] { Vector3.forward, Vector3.back })
                {
                    var dir = target.transform.rotation * side;
                    dir.y = 0f;
                    var stand = target.transform.position + dir.normalized * dist;
                    stand.y = GroundAt(stand, target.transform.position.y + 1f, 3f);
                    if (!Free(stand)) continue;
                    var eye = stand + Vector3.up * 1.5f;
                    var ray = aim - eye;
                    if (Physics.Raycast(eye, ray.normalized, out RaycastHit hit, ray.magnitude + 0.5f, BodyMask, QueryTriggerInteraction.Ignore)
                        && hit.collider.GetComponentInParent<Piece>() != target)
                        continue;
                    var spot = new Spot { Target = target, Approach = stand, Face = target.transform.position, Act = "train_bow" };
                    if (!Taken(spot)) return spot;
                }
            }
            return null;
        }

        /// <summary>
        /// Fires only when the swing timer is due. The timer advances even if the weapon no longer
        /// matches the spot, which postpones the next check. Damage is dealt only when the piece
        /// has a Character, as the dummy does. Otherwise the swing is animation only.
        /// </summary>
        private void TrainTick(ZDO z, Spot spot)
        {
            if (spot.Target == null || Time.time < _nextSwing) return;
            var weapon = CurrentWeapon(z);
            bool bow = spot.Act == "train_bow";
            _nextSwing = Time.time + (bow ? UnityEngine.Random.Range(2.5f, 3.5f) : UnityEngine.Random.Range(1.3f, 2.2f));
            if (bow != weapon.Ranged || weapon.Summon != null) return;
            var ch = spot.Target.GetComponentInChildren<Character>();
            var point = ch != null ? ch.GetCenterPoint() : spot.Target.transform.position + Vector3.up * 1f;
            Face(point);
            Swing(z, weapon, ch, point, ch != null);
        }

        /// <summary>
        /// Runs on every client, owner included, and plays each attack once when the ZDO counter
        /// changes. The trigger is the animation name, or that name plus "0" for chained attacks.
        /// Start effects play at chest height. Projectile visuals fly toward the stored point, and
        /// an impact effect is scheduled unless the weapon summons.
        /// </summary>
        private void AttackAnim(ZDO z)
        {
            int n = z.GetInt(Hashes.AtkN, 0);
            if (n == _atkSeen) return;
            bool first = _atkSeen < 0;
            _atkSeen = n;
            if (first) return;
            string anim = z.GetString(Hashes.Atk, "");
            if (anim.Length == 0) return;
            if (HasParam(anim, AnimatorControllerParameterType.Trigger)) _anim.SetTrigger(anim);
            else if (HasParam(anim + "0", AnimatorControllerParameterType.Trigger)) _anim.SetTrigger(anim + "0");
            var to = z.GetVec3(Hashes.AtkTo, Vector3.zero);
            var weapon = CurrentWeapon(z);
            // Looping and magic attacks have no natural end in the player animator, so an abort is
            // scheduled 1.3 seconds later.
            if (weapon.Magic || weapon.Shared?.m_attack != null && weapon.Shared.m_attack.m_loopingAttack)
                _abortAt = Time.time + 1.3f;
            var chest = transform.position + Vector3.up * 1.3f;
            if (weapon.Shared != null)
            {
                Fx(weapon.Shared.m_startEffect, chest);
                Fx(weapon.Shared.m_triggerEffect, chest);
                if (weapon.Shared.m_attack != null)
                {
                    Fx(weapon.Shared.m_attack.m_startEffect, chest);
                    Fx(weapon.Shared.m_attack.m_triggerEffect, chest);
                }
            }
            // A zero point means no target position, so no projectile or impact effect follows.
            if (to == Vector3.zero) return;
            var muzzle = transform.position + Vector3.up * 1.5f + transform.forward * 0.4f;
            if (weapon.Bow) FlyingArrow.Shoot(muzzle, to);
            else if (weapon.Bolt != null) MagicBolt.Shoot(muzzle, to, weapon.Bolt, 0.55f);
            if (weapon.Summon != null) return;
            _impact = weapon;
            _impactPoint = to;
            _impactAt = Time.time + TravelTime(weapon, transform.position, to);
        }

        /// <summary>
        /// Sends attack_abort when the held items change or a scheduled abort comes due, so an
        /// attack pose does not outlive its weapon. The combined value may wrap on overflow; it is
        /// only compared for equality.
        /// </summary>
        private void EndAttackAnim(ZDO z)
        {
            int arms = z.GetInt(Hashes.LeftItem, 0) * 31 + z.GetInt(Hashes.RightItem, 0);
            bool changed = arms != _armsSeen;
            _armsSeen = arms;
            if (!changed && (_abortAt < 0f || Time.time < _abortAt)) return;
            _abortAt = -1f;
            if (HasParam("attack_abort", AnimatorControllerParameterType.Trigger)) _anim.SetTrigger("attack_abort");
        }

        /// <summary>
        /// The scheduled impact is consumed once. Effects spawn only if the local player is within
        /// 50 m (2500 = 50²) of the impact point.
        /// </summary>
        private void ImpactFx()
        {
            if (_impactAt < 0f || Time.time < _impactAt) return;
            _impactAt = -1f;
            var player = Player.m_localPlayer;
            if (player == null || (player.transform.position - _impactPoint).sqrMagnitude > 2500f || _impact.Shared == null)
                return;
            if (_impact.Bow && _impact.Ammo != null) Fx(_impact.Ammo.m_hitEffect, _impactPoint);
            if (_impact.Bolt != null)
            {
                var proj = _impact.Bolt.GetComponent<Projectile>();
                if (proj != null) Fx(proj.m_hitEffects, _impactPoint);
            }
            Fx(_impact.Shared.m_hitEffect, _impactPoint);
            if (_impact.Shared.m_attack != null) Fx(_impact.Shared.m_attack.m_hitEffect, _impactPoint);
        }

        /// <summary>
        /// Empty effect lists are skipped, and failures are logged at debug level so one broken
        /// effect cannot stop the frame.
        /// </summary>
        private static void Fx(EffectList fx, Vector3 at)
        {
            if (fx == null || fx.m_effectPrefabs == null || fx.m_effectPrefabs.Length == 0) return;
            try
            {
                fx.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Efeito do guarda: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the goal is reached. Standing within 0.3 m for more than 4
        /// seconds of continuous calls triggers Unstick. A gap of more than 0.5 seconds between
        /// calls restarts that window. After two path failures with over 1.6 m height difference,
        /// it looks for a ladder every 2 seconds.
        /// </summary>
        private bool WalkTo(Vector3 goal, float tolerance)
        {
            // An active climb overrides the goal until it finishes or fails.
            if (_climb != null) return ClimbStep();
            bool arrived = WalkPath(goal, tolerance);
            if (arrived)
            {
                _stuckSince = 0f;
                return true;
            }
            var pos = transform.position;
            bool fresh = Time.time - _stuckCall > 0.5f;
            _stuckCall = Time.time;
            if (fresh || _stuckSince <= 0f || (pos - _stuckPos).sqrMagnitude > 0.09f)
            {
                _stuckSince = Time.time;
                _stuckPos = pos;
            }
            else if (Time.time - _stuckSince > 4f)
            {
                _stuckSince = 0f;
                if (Unstick(goal)) return false;
            }
            if (_pathFails >= 2 && Mathf.Abs(goal.y - transform.position.y) > 1.6f && Time.time >= _nextLadder)
            {
                _nextLadder = Time.time + 2f;
                FindLadder(goal);
            }
            return arrived;
        }

        /// <summary>
        /// First walks to the ladder end within 0.35 m. It marks the ladder bad for 30 seconds
        /// after 4 path failures or 25 seconds. Then it slides along the ladder at ClimbSpeed: a
        /// 3.3 m ladder takes 3 seconds. It always returns false so the caller keeps calling WalkTo
        /// and replans from the new height.
        /// </summary>
        private bool ClimbStep()
        {
            var climb = _climb;
            var start = climb.Ascend ? climb.L.Bottom : climb.L.Top;
            var end = climb.Ascend ? climb.L.Top : climb.L.Bottom;
            if (!climb.Climbing)
            {
                if (WalkPath(start, 0.35f))
                {
                    climb.Climbing = true;
                    climb.T = 0f;
                    climb.From = transform.position;
                    _path.Clear();
                }
                else if (_pathFails >= 4 || Time.time - climb.Since > 25f)
                {
                    _badLadder[climb.Id] = Time.time + 30f;
                    _climb = null;
                    _pathFails = 0;
                }
                return false;
            }
            float length = Mathf.Max(0.1f, Vector3.Distance(climb.From, end));
            climb.T = Mathf.Min(1f, climb.T + ClimbSpeed * Time.deltaTime / length);
            transform.position = Vector3.Lerp(climb.From, end, climb.T);
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(climb.L.Up), Time.deltaTime * 8f);
            _walking = true;
            _curSpeed = ClimbSpeed;
            if (climb.T < 1f) return false;
            _climb = null;
            _path.Clear();
            _pathFails = 0;
            _lastProgress = Time.time;
            _lastProgressPos = transform.position;
            return false;
        }

        /// <summary>
        /// Only acts when something solid is within 1.2 m of the body centre. It scans 16 headings,
        /// one every 22.5°, on each ring and keeps the first ring with any level, free point. Score
        /// is ring radius minus 0.4×alignment with the goal: on the 0.6 m ring, toward the goal
        /// scores 0.2 and away scores 1.0.
        /// </summary>
        private bool Unstick(Vector3 goal)
        {
            var pos = transform.position;
            if (!Physics.CheckSphere(pos + Vector3.up * 0.6f, 1.2f, BodyMask, QueryTriggerInteraction.Ignore)) return false;
            var toGoal = goal - pos;
            toGoal.y = 0f;
            float bestScore = float.MaxValue;
            var best = Vector3.zero;
            foreach (float ring in UnstickRings)
            {
                for (int i = 0; i < 16; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                    var p = pos + dir * ring;
                    p.y = GroundAt(p, pos.y, 0.6f);
                    if (Mathf.Abs(p.y - pos.y) > 0.6f || !FreeLow(p)) continue;
                    float score = ring - (toGoal.sqrMagnitude > 0.01f ? Vector3.Dot(dir, toGoal.normalized) * 0.4f : 0f);
                    if (score >= bestScore) continue;
                    bestScore = score;
                    best = p;
                }
                if (bestScore < float.MaxValue) break;
            }
            if (bestScore == float.MaxValue) return false;
            var move = best - pos;
            move.y = 0f;
            // Glides there at about 1.2 m/s, taking 0.4 to 1.6 seconds, and forces a fresh path
            // afterwards.
            Tween(best, move.sqrMagnitude > 0.001f ? Quaternion.LookRotation(move) : transform.rotation,
                Mathf.Clamp(Flat(best - pos) / 1.2f, 0.4f, 1.6f), null, null);
            _path.Clear();
            _pathFails = 0;
            return true;
        }

        /// <summary>
        /// Searches pieces within 25 m for a ladder whose near end is within 1.2 m of the NPC's
        /// height and whose far end is at least 1.2 m above it, or below it when descending. Lowest
        /// score wins: walking distance to the start, plus twice the height mismatch with the goal,
        /// plus half the flat gap from the ladder's end to the goal.
        /// </summary>
        private void FindLadder(Vector3 goal)
        {
            var pos = transform.position;
            bool up = goal.y > pos.y;
            int count = Physics.OverlapSphereNonAlloc(pos, 25f, Hits, PieceMask, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<int>();
            Ladder best = null;
            int bestId = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var piece = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                if (piece == null) continue;
                int id = piece.GetInstanceID();
                if (!seen.Add(id)) continue;
                if (_badLadder.TryGetValue(id, out float until) && Time.time < until) continue;
                var ladder = LadderOf(piece, id);
                if (ladder == null) continue;
                var start = up ? ladder.Bottom : ladder.Top;
                var end = up ? ladder.Top : ladder.Bottom;
                if (Mathf.Abs(start.y - pos.y) > 1.2f) continue;
                if (up ? end.y < pos.y + 1.2f : end.y > pos.y - 1.2f) continue;
                float score = Flat(start - pos) + Mathf.Abs(end.y - goal.y) * 2f + Flat(end - goal) * 0.5f;
                if (score >= bestScore) continue;
                bestScore = score;
                best = ladder;
                bestId = id;
            }
            if (best == null) return;
            _climb = new Climb { Id = bestId, L = best, Ascend = up, Since = Time.time };
            _path.Clear();
            _pathFails = 0;
        }

        /// <summary>
        /// Only pieces whose prefab name contains "ladder" are measured. The result, null included,
        /// is cached by instance id.
        /// </summary>
        private static Ladder LadderOf(Piece piece, int id)
        {
            if (LadderCache.TryGetValue(id, out Ladder cached)) return cached;
            if (LadderCache.Count > 500) LadderCache.Clear();
            Ladder ladder = null;
            if (Utils.GetPrefabName(piece.gameObject).IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0)
                ladder = Measure(piece);
            LadderCache[id] = ladder;
            return ladder;
        }

        /// <summary>
        /// Finds a ladder's geometry from its own solid colliders. It casts 17 downward rays along
        /// the piece's forward and right axes across its footprint and takes the axis with the
        /// largest height rise. Under 1 m of rise means not a ladder. The bottom stand point is
        /// 0.45 m before the low end, or 0.8 m if that is blocked. The top is the first of 0.5, 0.8
        /// or 1.1 m past the high end that is free, within 0.8 m of the high point's height and at
        /// least 1 m above the bottom.
        /// </summary>
        private static Ladder Measure(Piece piece)
        {
            var cols = new List<Collider>();
            foreach (var col in piece.GetComponentsInChildren<Collider>())
                if (col != null && col.enabled && !col.isTrigger) cols.Add(col);
            if (cols.Count == 0) return null;
            var bounds = cols[0].bounds;
            foreach (var col in cols) bounds.Encapsulate(col.bounds);
            float reach = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.3f;
            float rise = 0f;
            var low = Vector3.zero;
            var high = Vector3.zero;
            foreach (var axis in new[] { piece.transform.forward, piece.transform.right })
            {
                var dir = new Vector3(axis.x, 0f, axis.z);
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                var minAt = Vector3.zero;
                var maxAt = Vector3.zero;
                for (int i = 0; i <= 16; i++)
                {
                    var p = bounds.center + dir * Mathf.Lerp(-reach, reach, i / 16f);
                    p.y = bounds.max.y + 0.5f;
                    if (!SurfaceAt(cols, p, bounds.size.y + 1f, out float y)) continue;
                    p.y = y;
                    if (y < minY) { minY = y; minAt = p; }
                    if (y > maxY) { maxY = y; maxAt = p; }
                }
                if (maxY - minY <= rise) continue;
                rise = maxY - minY;
                low = minAt;
                high = maxAt;
            }
            if (rise < 1f) return null;
            var upDir = high - low;
            upDir.y = 0f;
            if (upDir.sqrMagnitude < 0.0001f) return null;
            upDir.Normalize();
            var bottom = low - upDir * 0.45f;
            bottom.y = GroundAt(bottom, low.y + 0.3f, 0.6f);
            if (!Free(bottom))
            {
                bottom = low - upDir * 0.8f;
                bottom.y = GroundAt(bottom, low.y + 0.3f, 0.6f);
            }
            foreach (float off in new[] { 0.5f, 0.8f, 1.1f })
            {
                var top = high + upDir * off;
                top.y = GroundAt(top, high.y + 0.3f, 0.8f);
                if (Mathf.Abs(top.y - high.y) <= 0.8f && top.y - bottom.y >= 1f && Free(top))
                    return new Ladder { Bottom = bottom, Top = top, Up = upDir };
            }
            return null;
        }

        /// <summary>
        /// Tests only the given colliders, not the whole scene, and returns the highest hit.
        /// float.MinValue means none were hit.
        /// </summary>
        private static bool SurfaceAt(List<Collider> cols, Vector3 from, float dist, out float y)
        {
            y = float.MinValue;
            var ray = new Ray(from, Vector3.down);
            foreach (var col in cols)
                if (col.Raycast(ray, out RaycastHit hit, dist) && hit.point.y > y) y = hit.point.y;
            return y > float.MinValue;
        }

        /// <summary>
        /// Falls back to any child Animator when there is no NpcComponent. The first wander waits 5
        /// to 15 seconds.
        /// </summary>
        private void Start()
        {
            _npc = GetComponent<NpcComponent>();
            _anim = _npc != null ? _npc.Body.Anim : GetComponentInChildren<Animator>(true);
            _lastPos = transform.position;
            _nextWander = Time.time + UnityEngine.Random.Range(5f, 15f);
        }

        private ZDO Zdo => _npc != null ? _npc.Zdo : null;

        /// <summary>
        /// In-game hour from 0 to 24. Without an environment manager it is noon.
        /// </summary>
        internal static float Hour => EnvMan.instance != null ? EnvMan.instance.GetDayFraction() * 24f : 12f;

        /// <summary>
        /// Equal hours mean always open. When open is at or after close the window wraps midnight:
        /// open 20, close 4 is open at 22 and at 3 but closed at 10. A null ZDO counts as open.
        /// </summary>
        internal static bool IsOpen(ZDO z)
        {
            if (z == null) return true;
            int open = z.GetInt(Hashes.Open, 0);
            int close = z.GetInt(Hashes.Close, 0);
            if (open == close) return true;
            float hour = Hour;
            if (open >= close) return hour >= open || hour < close;
            return hour >= open && hour < close;
        }

        /// <summary>
        /// Order each frame: apply body changes, expire summons, run owner-only movement, estimate
        /// speed, then animate, look and greet on every client.
        /// </summary>
        private void Update()
        {
            var z = Zdo;
            if (z == null) return;
            SyncBody();
            if (_summons.Count > 0) ExpireSummons(false);
            if (_npc.NView.IsOwner())
            {
                if (Time.time >= _nextAwakeCheck)
                {
                    _nextAwakeCheck = Time.time + 2f;
                    // Movement sleeps when no player is within 80 m.
                    _awake = !NobodyNear(transform.position, 80f);
                }
                if (_awake) Move(z);
                if (!_walking)
                    _curSpeed = Mathf.MoveTowards(_curSpeed, 0f, 4f * Time.deltaTime);
            }
            else if (_spot != null || _tweening || _climb != null)
            {
                // A client that is not the owner drops any local spot, tween or climb; the owner's
                // transform drives this copy.
                _spot = null; _tweening = false; _climb = null;
            }
            var p = transform.position;
            // The deltaTime floor avoids dividing by zero. Speed is smoothed toward the measured
            // displacement at dt×6 per frame.
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var v = (p - _lastPos) / dt;
            _speed = Mathf.Lerp(_speed, v.magnitude, dt * 6f);
            _lastPos = p;
            if (!Plugin.IsHeadless) Animate(z);
            LookTick();
            Greet(z);
        }

        /// <summary>
        /// Applies an appearance or body swap once per body version. The animator and its parameter
        /// cache are refreshed, and applied loops and acts are forgotten so Animate reapplies them.
        /// Non-human bodies also lose the hand prop, the bath flag and, on the owner, their spot.
        /// </summary>
        private void SyncBody()
        {
            var body = _npc != null ? _npc.Body : null;
            if (body == null || body.Version == _bodyVersion) return;
            _bodyVersion = body.Version;
            _anim = body.Anim; _params = null;
            _loopOn = _actOn = "";
            if (body.Human) return;
            HandProp("");
            Bathing(false);
            if (_spot != null && _npc.NView.IsOwner()) Release(_npc.Zdo);
        }

        private bool HumanBody => _npc == null || _npc.Body.Human;

        /// <summary>
        /// Owner-only decision for this frame, with strict priority. A running tween wins, then the
        /// dressing window, then guard combat, then activity spots, then wandering or returning to
        /// the post.
        /// </summary>
        private void Move(ZDO z)
        {
            if (Tweening()) return;
            if (Dressing)
            {
                if (_fighting) StopFight(z);
                if (_spot != null) Release(z);
                _walking = false;
                return;
            }

            // A zero day position means no post is set. Auto NPCs anchor to where they first
            // stood; others only give up their spot.
            var day = z.GetVec3(Hashes.Day, Vector3.zero);
            bool auto = z.GetInt(Hashes.Auto, 0) == 1 || IsGuard;
            if (day == Vector3.zero)
            {
                if (!auto) { if (_spot != null) Release(z); return; }
                if (_origin == Vector3.zero) _origin = transform.position;
                day = _origin;
            }

            bool night = !IsOpen(z);
            // The night post is used only when one is stored and the schedule is closed. Wandering
            // is turned off there.
            bool atNightPost = z.GetInt(Hashes.HasNight, 0) == 1 & night;
            var post = atNightPost ? z.GetVec3(Hashes.Night, day) : day;
            float wander = atNightPost ? 0f : z.GetFloat(Hashes.Wander, 0f);
            // Keeps the NPC still while its editor window is open on it.
            bool windowOpen = NpcWindow.Npc == _npc || ConfigWindow.IsOpen && NpcEditor.Target == _npc;

            bool guard = IsGuard;
            if (guard)
            {
                // Guards patrol around the day post even at night, and always behave as auto.
                if (GuardTick(z, day)) return;
                auto = true;
            }
            else if (_fighting) StopFight(z);

            // Idle state clears stale act keys, so remote clients and other NPCs' Taken checks
            // stop seeing an old spot.
            if (_spot == null && !_fighting)
            {
                if (z.GetString(Hashes.Act, "").Length > 0) z.Set(Hashes.Act, "");
                if (z.GetVec3(Hashes.ActPos, Vector3.zero) != Vector3.zero) z.Set(Hashes.ActPos, Vector3.zero);
                if (z.GetVec3(Hashes.ActTgt, Vector3.zero) != Vector3.zero) z.Set(Hashes.ActTgt, Vector3.zero);
            }

            bool sleeping = !guard && SleepTime(z);
            // Only human bodies use activity spots. A true return means the spot logic moved the
            // NPC this frame.
            if (auto && HumanBody && Activities(z, post, sleeping, windowOpen, guard)) return;

            // Auto NPCs without a wander radius get one: guards half the guard radius clamped to
            // 4–12 (radius 20 gives 10), others half the auto radius capped at 4.
            if (auto && !sleeping && wander < 0.5f)
                wander = guard ? Mathf.Clamp(GuardRadius(z) * 0.5f, 4f, 12f)
                    : Mathf.Min(4f, z.GetFloat(Hashes.AutoRadius, 10f) * 0.5f);
            if (!auto && _spot != null) Release(z);

            var target = post;
            if (wander > 0.5f)
            {
                // A new point inside the wander circle is chosen when there is none, or when the
                // timer is due and the NPC has stopped. Auto NPCs re-roll every 4 to 10 seconds,
                // others every 10 to 25 seconds.
                if (!_hasWander || Time.time >= _nextWander && !_walking)
                {
                    var offset = UnityEngine.Random.insideUnitCircle * wander;
                    _wanderTarget = post + new Vector3(offset.x, 0f, offset.y);
                    _hasWander = true;
                    _nextWander = Time.time + (auto ? UnityEngine.Random.Range(4f, 10f) : UnityEngine.Random.Range(10f, 25f));
                    _wanderSince = Time.time;
                }
                // Having drifted more than 2 m outside the circle while aiming outside it, the NPC
                // heads straight back to the post.
                if (Flat(transform.position - post) > wander + 2f && Flat(_wanderTarget - post) > wander + 0.5f)
                    _wanderTarget = post;
                target = _wanderTarget;
            }
            else _hasWander = false;

            // NPCs that are not auto stand still while any player is within 3 m.
            if (windowOpen || !auto && SomeoneClose())
            {
                _walking = false;
                return;
            }
            if (_pathFails >= 2 && EscapeEnclosure()) return;
            // A wander target that fails 3 paths or takes over 15 seconds is abandoned, so a new
            // one is rolled.
            if (!WalkTo(target, 0.3f) && _hasWander && (_pathFails >= 3 || Time.time - _wanderSince > 15f))
            {
                _hasWander = false;
                _pathFails = 0;
            }
        }

        /// <summary>
        /// Solid layers including terrain, used for ground-height rays. Built lazily because 0
        /// marks it as not yet computed.
        /// </summary>
        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                return _solidMask;
            }
        }

        /// <summary>
        /// Follows a Pathfinding route toward the goal. Arrival means within tolerance horizontally
        /// and 1.6 m vertically. Failures raise _pathFails, which WalkTo, Move and Activities read
        /// to escalate: ladder search, unstick, giving up a spot, or teleport.
        /// </summary>
        private bool WalkPath(Vector3 goal, float tolerance)
        {
            var pos = transform.position;
            if (Flat(goal - pos) < tolerance && Mathf.Abs(goal.y - pos.y) < 1.6f)
            {
                _walking = false;
                _path.Clear();
                _pathFails = 0;
                return true;
            }
            bool newGoal = Flat(goal - _pathGoal) > 0.5f;
            // Replans at once for a goal more than 0.5 m away from the last one. Otherwise it
            // replans when the path is empty or more than 5 seconds old, never more than once per
            // second.
            if (newGoal || (_path.Count == 0 || Time.time >= _nextPath + 4f) && Time.time >= _nextPath)
            {
                if (newGoal) _pathFails = 0;
                _pathGoal = goal;
                _nextPath = Time.time + 1f;
                _path.Clear();
                _pathIndex = 0;
                var pathfinding = Pathfinding.instance;
                if (pathfinding == null || !pathfinding.GetPath(pos, goal, _path, Pathfinding.AgentType.Humanoid, false, true, false) || _path.Count == 0)
                {
                    _path.Clear();
                    _pathFails++;
                    _walking = false;
                    // With no path, a goal within 12 m is approached in a straight line.
                    _direct = Flat(goal - pos) < 12f;
                    // After 8 straight failures the NPC jumps to the goal, but only when no player
                    // is within 60 m of either end.
                    if (_pathFails >= 8 && NobodyWatching(pos) && NobodyWatching(goal)) Teleport(goal);
                    return false;
                }
                _direct = false;
                _lastProgress = Time.time;
                _lastProgressPos = pos;
            }
            if (_path.Count == 0)
            {
                _walking = false;
                if (_direct) Step(goal);
                return false;
            }
            // A waypoint counts as passed within 0.35 m horizontally and 1.2 m vertically.
            while (_pathIndex < _path.Count && Flat(_path[_pathIndex] - pos) < 0.35f && Mathf.Abs(_path[_pathIndex].y - pos.y) < 1.2f)
                _pathIndex++;
            if (_pathIndex >= _path.Count)
            {
                _path.Clear();
                // Path used up: finish the last 1.5 m directly, or count a failure so the next
                // call replans.
                if (Flat(goal - pos) < 1.5f) Step(goal);
                else _pathFails++;
                return false;
            }
            Step(_path[_pathIndex]);
            // Moving less than 0.5 m (0.25 = 0.5²) in 3 seconds drops the path and counts a
            // failure.
            if ((transform.position - _lastProgressPos).sqrMagnitude > 0.25f)
            {
                _lastProgress = Time.time;
                _lastProgressPos = transform.position;
            }
            else if (Time.time - _lastProgress > 3f)
            {
                _path.Clear();
                _pathFails++;
                _lastProgress = Time.time;
            }
            return false;
        }

        /// <summary>
        /// Moves one frame's stride toward the point at ground height. It tries each Detours
        /// heading until the body capsule is free there. If already overlapping something, the
        /// first heading is accepted so the NPC can move out. If all are blocked it stops for 0.4
        /// seconds.
        /// </summary>
        private void Step(Vector3 to)
        {
            if (Time.time < _stepBlockedUntil)
            {
                _walking = false;
                return;
            }
            var pos = transform.position;
            var dir = to - pos;
            dir.y = 0f;
            float dist = dir.magnitude;
            if (dist < 0.01f) return;
            dir /= dist;
            // Eases down within 1.2 m of the path goal, scaling target walk speed from 45% to
            // 100%. At 0.6 m ease is 0.5, so the target is 1.6 × 0.725 = 1.16 m/s.
            float ease = Mathf.Clamp01(Flat(_pathGoal - pos) / 1.2f);
            float top = _running ? RunSpeed : WalkSpeed;
            // Starts from at least 0.4 m/s and accelerates 2.5 m/s² walking or 8 m/s² running.
            _curSpeed = Mathf.MoveTowards(Mathf.Max(_curSpeed, 0.4f), top * (_running ? 1f : Mathf.Lerp(0.45f, 1f, ease)),
                (_running ? 8f : 2.5f) * Time.deltaTime);
            float stride = Mathf.Min(dist, _curSpeed * Time.deltaTime);
            bool trapped = !Free(pos);
            foreach (float angle in Detours)
            {
                var heading = Quaternion.Euler(0f, angle, 0f) * dir;
                var next = pos + heading * stride;
                next.y = GroundAt(next, pos.y, 0.6f);
                if (!trapped && !Free(next)) continue;
                _walking = true;
                transform.position = next;
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(heading), Time.deltaTime * 5f);
                return;
            }
            _walking = false;
            _stepBlockedUntil = Time.time + 0.4f;
        }

        /// <summary>
        /// Obstacle layers without terrain, so the ground under the feet never counts as blocking.
        /// </summary>
        private static int BodyMask
        {
            get
            {
                if (_bodyMask == 0)
                    _bodyMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
                return _bodyMask;
            }
        }

        /// <summary>
        /// Capsule from 0.28 to 1.5 m above the feet, radius 0.24, so only objects below about 0.04
        /// m are ignored. Used where the NPC must really fit, beside pieces and when unsticking.
        /// </summary>
        private static bool FreeLow(Vector3 feet)
        {
            return !Physics.CheckCapsule(feet + Vector3.up * 0.28f, feet + Vector3.up * 1.5f, 0.24f, BodyMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Same capsule starting at 0.65 m, so obstacles lower than about 0.41 m are treated as
        /// steppable.
        /// </summary>
        private static bool Free(Vector3 feet)
        {
            return !Physics.CheckCapsule(feet + Vector3.up * 0.65f, feet + Vector3.up * 1.5f, 0.24f, BodyMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Casts down from above the reference height, first over a short range, then up to 60 m.
        /// It falls back to the zone's terrain height and finally to p.y. Starting near refY keeps
        /// rays from landing on a roof far above the NPC.
        /// </summary>
        private static float GroundAt(Vector3 p, float refY, float above = 0.6f)
        {
            var from = new Vector3(p.x, refY + above, p.z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, above + 2.5f, SolidMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            if (Physics.Raycast(from, Vector3.down, out hit, 60f, SolidMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float height)) return p.y;
            return height;
        }

        private static bool NobodyWatching(Vector3 p)
        {
            return NobodyNear(p, 60f);
        }

        /// <summary>
        /// Squared distances avoid a square root per player. Null entries are skipped.
        /// </summary>
        private static bool NobodyNear(Vector3 p, float range)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                if ((player.transform.position - p).sqrMagnitude < range * range) return false;
            }
            return true;
        }

        /// <summary>
        /// Also snaps the goal to ground within 2 m above it and resets path state.
        /// </summary>
        private void Teleport(Vector3 goal)
        {
            goal.y = GroundAt(goal, goal.y, 2f);
            transform.position = goal;
            _path.Clear();
            _pathFails = 0;
        }

        /// <summary>
        /// Sleep is whenever the schedule is closed. Without a schedule (equal hours) it is 22:00
        /// to 06:00.
        /// </summary>
        internal static bool SleepTime(ZDO z)
        {
            return !IsOpen(z) || z.GetInt(Hashes.Open, 0) == z.GetInt(Hashes.Close, 0) && (Hour >= 22f || Hour < 6f);
        }

        /// <summary>
        /// Builds a translated status line for the UI. It counts usable pieces within the radius,
        /// beds at sleep time and chairs, stations or fires otherwise, and reports how many have a
        /// free or taken spot. Stations and fires are counted here without the animation and
        /// burning checks Pick applies. DaySpot can return null for them, so they count as found
        /// but not free, which produces the blocked message.
        /// </summary>
        internal string Explain(ZDO z, Vector3 home, float radius)
        {
            bool sleep = SleepTime(z);
            int count = Physics.OverlapSphereNonAlloc(home, radius, Hits, PieceMask, QueryTriggerInteraction.Collide);
            var seen = new HashSet<Component>();
            int found = 0;
            int free = 0;
            int taken = 0;
            for (int i = 0; i < count; i++)
            {
                var col = Hits[i];
                if (col == null) continue;
                Component usable;
                if (!sleep)
                {
                    usable = PartOf<Chair>(col);
                    if (usable == null)
                    {
                        usable = PartOf<CraftingStation>(col);
                        if (usable == null) usable = PartOf<Fireplace>(col);
                    }
                }
                else usable = PartOf<Bed>(col);
                if (usable == null || !seen.Add(usable)) continue;
                found++;
                var spot = sleep ? BedSpot(col) : DaySpot(col);
                if (spot == null) continue;
                if (Taken(spot)) taken++;
                else free++;
            }
            string mode = Translations.Get(sleep ? "life_st_sleep" : "life_st_day");
            string doing = _spot == null ? "" : Translations.Get(_spot.Arrived ? "life_st_doing" : "life_st_going");
            string why = found == 0 ? Translations.Get(sleep ? "life_st_nobed" : "life_st_none")
                : free == 0 ? Translations.Get(taken > 0 ? "life_st_taken" : "life_st_blocked") : "";
            return Translations.F("life_st", new object[] { mode, found, free })
                + (doing.Length > 0 ? " " + doing : "") + (why.Length > 0 ? " " + why : "");
        }

        /// <summary>
        /// Includes non-solid pieces so trigger-only furniture colliders are found.
        /// </summary>
        private static int PieceMask
        {
            get
            {
                if (_pieceMask == 0)
                    _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
                return _pieceMask;
            }
        }

        /// <summary>
        /// Runs spot-based behaviour and returns true when it controlled movement this frame. It
        /// drops a spot that is no longer valid, picks a new one when the timer allows, walks
        /// there, arrives, then keeps training, fire moods and seat attachment going.
        /// </summary>
        private bool Activities(ZDO z, Vector3 home, bool night, bool busy, bool guard)
        {
            if (_spot != null && !StillGood(_spot, night))
            {
                Release(z);
                // Release may have started a stand-up tween, which has to play first.
                if (_tweening) return true;
            }
            if (_spot == null)
            {
                if (guard && !_guardStarted)
                {
                    _guardStarted = true;
                    _nextPick = Time.time + UnityEngine.Random.Range(90f, 240f);
                }
                // Busy means an editor window is open on this NPC, so nothing new is picked.
                if (busy || Time.time < _nextPick) return false;
                // Guards search their guard radius. Others search the auto radius clamped to 3–40
                // m.
                _spot = Pick(home, guard ? GuardRadius(z) : Mathf.Clamp(z.GetFloat(Hashes.AutoRadius, 10f), 3f, 40f), night, guard);
                // A successful pick blocks the next pick for 6 seconds. A miss retries after 12 to
                // 20 seconds.
                _nextPick = Time.time + (_spot != null ? 6f : UnityEngine.Random.Range(12f, 20f));
                if (_spot == null) return false;
                _pathFails = 0;
                _spotStart = Time.time;
                _nearSince = 0f;
                // Publishing the position, and the target for training, lets other NPCs' Taken
                // checks avoid the same place before this NPC arrives.
                z.Set(Hashes.ActPos, SpotPos(_spot));
                if (_spot.Act.StartsWith("train", StringComparison.Ordinal))
                    z.Set(Hashes.ActTgt, _spot.Target.transform.position);
            }
            if (!_spot.Arrived)
            {
                if (busy)
                {
                    _walking = false;
                    return true;
                }
                // Seat and bed approaches use 0.6 m tolerance, others 0.5 m.
                if (WalkTo(_spot.Approach, _spot.Attach != null ? 0.6f : 0.5f))
                {
                    Arrive(z, _spot);
                    return true;
                }
                // Hovering within 1.3 m for more than 1.2 seconds counts as arriving, for approach
                // points the NPC cannot quite reach.
                if (Flat(transform.position - _spot.Approach) < 1.3f)
                {
                    if (_nearSince <= 0f) _nearSince = Time.time;
                    else if (Time.time - _nearSince > 1.2f)
                    {
                        Arrive(z, _spot);
                        return true;
                    }
                }
                else _nearSince = 0f;
                // After 6 path failures or 25 seconds the target is skipped for 180 seconds and
                // the spot released.
                if (_pathFails >= 6 || Time.time - _spotStart > 25f)
                {
                    Skip(_spot.Target);
                    Release(z);
                    _pathFails = 0;
                }
                return true;
            }
            _walking = false;
            if (_spot.Act.StartsWith("train", StringComparison.Ordinal)) TrainTick(z, _spot);
            // Fire spots switch between sitting, drinking and dancing every 10 to 20 seconds.
            if (_spot.Target is Fireplace && Time.time >= _nextMood)
            {
                _nextMood = Time.time + UnityEngine.Random.Range(10f, 20f);
                string mood = FireMood(z.GetString(Hashes.Act, ""), _spot.Party);
                if (mood != z.GetString(Hashes.Act, "")) z.Set(Hashes.Act, mood);
            }
            // Attached NPCs copy the seat or bed transform every frame so they stay put if it
            // moves.
            if (_spot.Attach != null)
            {
                transform.position = _spot.Attach.position;
                transform.rotation = _spot.Attach.rotation;
            }
            return true;
        }

        /// <summary>
        /// Gathers usable pieces within the radius, one candidate per piece. Up to 6 weighted
        /// random draws are made without replacement, and the first that yields an untaken,
        /// unskipped spot wins. The previous target is kept only as a fallback while others remain.
        /// Guards consider only the training piece matching their weapon, and summoners get
        /// nothing.
        /// </summary>
        private Spot Pick(Vector3 home, float radius, bool night, bool guard)
        {
            var weapon = guard ? CurrentWeapon(_npc.Zdo) : default(Weapon);
            string train = !guard || weapon.Summon != null ? null : weapon.Ranged ? ArcheryTarget : Dummy;
            if (guard && train == null) return null;
            int count = Physics.OverlapSphereNonAlloc(home, radius, Hits, PieceMask, QueryTriggerInteraction.Collide);
            PickSeen.Clear();
            PickCands.Clear();
            for (int i = 0; i < count; i++)
            {
                var col = Hits[i];
                if (col == null) continue;
                Component owner = col.GetComponentInParent<Piece>();
                if (owner == null) owner = col;
                if (!PickSeen.Add(owner)) continue;
                var usable = UsableOf(col, night, train);
                if (usable != null) PickCands.Add(new KeyValuePair<Component, Collider>(usable, col));
            }
            Spot fallback = null;
            for (int tries = 0; tries < 6 && PickCands.Count > 0; tries++)
            {
                int index = WeightedIndex();
                var col = PickCands[index].Value;
                PickCands.RemoveAt(index);
                var spot = guard ? TrainSpot(col) : night ? BedSpot(col) : DaySpot(col);
                if (spot == null || Taken(spot)) continue;
                if (_skip.TryGetValue(spot.Target, out float until) && until > Time.time) continue;
                if (spot.Target == _lastTarget && PickCands.Count > 0) fallback = fallback ?? spot;
                else return Chosen(spot, night);
            }
            return fallback == null ? null : Chosen(fallback, night);
        }

        /// <summary>
        /// Returns the component that makes the collider usable in the current mode, or null.
        /// Training wants the named piece, night wants beds with a spawn point, and day wants land
        /// chairs, stations with a use animation, or burning fires that belong to a piece.
        /// </summary>
        private static Component UsableOf(Collider col, bool night, string train)
        {
            if (train != null)
            {
                var piece = col.GetComponentInParent<Piece>();
                if (piece == null || !Utils.GetPrefabName(piece.gameObject).Equals(train, StringComparison.OrdinalIgnoreCase))
                    return null;
                return piece;
            }
            if (night)
            {
                var bed = PartOf<Bed>(col);
                if (bed == null || bed.m_spawnPoint == null) return null;
                return bed;
            }
            var chair = PartOf<Chair>(col);
            if (chair != null) return !chair.m_inShip ? chair : null;
            var station = PartOf<CraftingStation>(col);
            if (station != null && station.m_useAnimation > 0) return station;
            var fire = PartOf<Fireplace>(col);
            if (fire == null || !fire.IsBurning() || fire.GetComponent<Piece>() == null) return null;
            return fire;
        }

        /// <summary>
        /// Roulette selection over PickCands. Stations weigh 1, fires 2, and anything else 3. With
        /// one chair, one fire and one station the total is 6, giving the chair a 50% chance. The
        /// last index covers rounding leftovers.
        /// </summary>
        private static int WeightedIndex()
        {
            float total = 0f;
            foreach (var cand in PickCands) total += Weight(cand.Key);
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < PickCands.Count; i++)
            {
                roll -= Weight(PickCands[i].Key);
                if (roll <= 0f) return i;
            }
            return PickCands.Count - 1;
        }

        /// <summary>
        /// Sets how long a day spot lasts: training 15–30 seconds, crafting 20–50 seconds, other
        /// spots 35–90 seconds.
        /// </summary>
        private Spot Chosen(Spot pick, bool night)
        {
            pick.Night = night;
            _lastTarget = pick.Target;
            pick.Until = Time.time + (pick.Act.StartsWith("train", StringComparison.Ordinal) ? UnityEngine.Random.Range(15f, 30f)
                : pick.Target is CraftingStation ? UnityEngine.Random.Range(20f, 50f)
                : UnityEngine.Random.Range(35f, 90f));
            _nextMood = Time.time + UnityEngine.Random.Range(10f, 20f);
            return pick;
        }

        private static float Weight(Component c)
        {
            if (c is CraftingStation) return 1f;
            if (c is Fireplace) return 2f;
            return 3f;
        }

        /// <summary>
        /// Looks in the collider's parents first, then anywhere inside its piece, since furniture
        /// colliders can sit on a sibling object.
        /// </summary>
        private static T PartOf<T>(Collider col) where T : Component
        {
            var direct = col.GetComponentInParent<T>();
            if (direct != null) return direct;
            var piece = col.GetComponentInParent<Piece>();
            if (piece == null) return default(T);
            return piece.GetComponentInChildren<T>();
        }

        /// <summary>
        /// The NPC attaches to the bed's spawn point and approaches from a free side at least 0.5 m
        /// from it.
        /// </summary>
        private Spot BedSpot(Collider col)
        {
            var bed = PartOf<Bed>(col);
            if (bed == null || bed.m_spawnPoint == null) return null;
            var spot = Beside(bed, bed.m_spawnPoint.position, 0.5f, "attach_bed");
            if (spot == null) return null;
            spot.Attach = bed.m_spawnPoint;
            return spot;
        }

        /// <summary>
        /// Builds the day spot for a chair, station or fire. Multi-seat pieces try every seat until
        /// one is untaken. Station acts encode the use animation number as "craft:N" for Activity.
        /// Fires whose prefab name contains "bonfire" become party spots.
        /// </summary>
        private Spot DaySpot(Collider col)
        {
            if (PartOf<Chair>(col) != null)
            {
                var piece = col.GetComponentInParent<Piece>();
                var chairs = piece != null ? piece.GetComponentsInChildren<Chair>() : new[] { PartOf<Chair>(col) };
                foreach (var chair in chairs)
                {
                    var seat = SeatSpot(chair);
                    if (seat != null && !Taken(seat)) return seat;
                }
                return null;
            }
            var station = PartOf<CraftingStation>(col);
            if (station != null && station.m_useAnimation > 0)
                return Workspot(station, "craft:" + station.m_useAnimation);
            var fire = PartOf<Fireplace>(col);
            if (fire != null && fire.IsBurning() && fire.GetComponent<Piece>() != null)
            {
                bool party = Utils.GetPrefabName(fire.gameObject).IndexOf("bonfire", StringComparison.OrdinalIgnoreCase) >= 0;
                var spot = Beside(fire, fire.transform.position, 1.3f, FireMood("", party));
                if (spot != null) spot.Party = party;
                return spot;
            }
            return null;
        }

        /// <summary>
        /// Bathtubs are approached from outside their bounds and tagged with BathTag. Other seats
        /// are approached from 0.75 m off the attach point along one of its four local axes. That
        /// point must be free and no more than 0.35 m above the seat, so a point on a table or
        /// ledge is rejected.
        /// </summary>
        private Spot SeatSpot(Chair chair)
        {
            if (chair == null || chair.m_inShip || chair.m_attachPoint == null) return null;
            string act = string.IsNullOrEmpty(chair.m_attachAnimation) ? "attach_chair" : chair.m_attachAnimation;
            var attach = chair.m_attachPoint;
            var piece = chair.GetComponentInParent<Piece>();
            if (piece != null && Utils.GetPrefabName(piece.gameObject).IndexOf("bathtub", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var bath = Outside(piece, act + BathTag);
                if (bath != null) bath.Attach = attach;
                return bath;
            }
            foreach (var side in Sides)
            {
                var dir = attach.rotation * side;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                var stand = attach.position + dir.normalized * 0.75f;
                stand.y = GroundAt(stand, attach.position.y + 0.2f, 1.2f);
                if (stand.y > attach.position.y + 0.35f || !Free(stand)) continue;
                return new Spot { Target = chair, Attach = attach, Approach = stand, Act = act };
            }
            return null;
        }

        /// <summary>
        /// For each local side it steps outward in 0.1 m increments from minDistance, up to 2.5 m
        /// further, at the piece's base height. It stands 0.15 m past the first clear point and
        /// keeps the untaken candidate nearest to the NPC.
        /// </summary>
        private Spot Beside(Component target, Vector3 center, float minDistance, string act)
        {
            var piece = target.GetComponentInParent<Piece>();
            float floor = piece != null ? piece.transform.position.y : center.y;
            Spot best = null;
            float bestDist = float.MaxValue;
            foreach (var side in Sides)
            {
                var dir = target.transform.rotation * side;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                float clear = -1f;
                for (float d = minDistance; d <= minDistance + 2.5f; d += 0.1f)
                {
                    var probe = center + dir * d;
                    probe.y = floor;
                    if (FreeLow(probe))
                    {
                        clear = d;
                        break;
                    }
                }
                if (clear < 0f) continue;
                var stand = center + dir * (clear + 0.15f);
                stand.y = GroundAt(stand, floor, 0.6f);
                if (!FreeLow(stand)) continue;
                var spot = new Spot { Target = target, Approach = stand, Face = center, Act = act };
                if (Taken(spot)) continue;
                float dist = (stand - transform.position).sqrMagnitude;
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = spot;
            }
            return best;
        }

        /// <summary>
        /// Finds free gaps on each side between 0.5 and 2.2 m out. It keeps the two sides whose gap
        /// is closest to the station, then prefers the side whose eye-level sightline toward the
        /// station centre runs farthest before hitting anything. Within 0.15 m of each other, the
        /// side nearer the NPC wins.
        /// </summary>
        private Spot Workspot(CraftingStation station, string act)
        {
            var center = station.transform.position;
            var options = new List<(Vector3 Pos, float Gap, float Depth, float Dist)>();
            foreach (var side in Sides)
            {
                var dir = station.transform.rotation * side;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                float gap = -1f;
                for (float d = 0.5f; d <= 2.2f; d += 0.1f)
                {
                    if (FreeLow(center + dir * d))
                    {
                        gap = d;
                        break;
                    }
                }
                if (gap < 0f) continue;
                var stand = center + dir * (gap + 0.1f);
                stand.y = GroundAt(stand, center.y, 0.6f);
                if (!Free(stand)) continue;
                var eye = stand + Vector3.up * 1.35f;
                var look = new Vector3(center.x, eye.y, center.z) - eye;
                float depth = Physics.Raycast(eye, look.normalized, out RaycastHit hit, look.magnitude + 1f, BodyMask, QueryTriggerInteraction.Ignore)
                    ? hit.distance : look.magnitude + 1f;
                options.Add((stand, gap, depth, (stand - transform.position).sqrMagnitude));
            }
            if (options.Count == 0) return null;
            options.Sort((a, b) => a.Gap.CompareTo(b.Gap));
            if (options.Count > 2) options.RemoveRange(2, options.Count - 2);
            options.Sort((a, b) => Mathf.Abs(a.Depth - b.Depth) > 0.15f ? b.Depth.CompareTo(a.Depth) : a.Dist.CompareTo(b.Dist));
            return new Spot { Target = station, Approach = options[0].Pos, Face = center, Act = act };
        }

        /// <summary>
        /// Starts from the pivot with zero size, so the pivot is always inside even for pieces
        /// without solid colliders.
        /// </summary>
        private static Bounds PieceBounds(Piece piece)
        {
            var bounds = new Bounds(piece.transform.position, Vector3.zero);
            foreach (var col in piece.GetComponentsInChildren<Collider>())
                if (col != null && col.enabled && !col.isTrigger) bounds.Encapsulate(col.bounds);
            return bounds;
        }

        /// <summary>
        /// Places the search start just beyond the piece's largest horizontal half-extent, so the
        /// stand point ends up outside its footprint.
        /// </summary>
        private Spot Outside(Piece piece, string act)
        {
            var bounds = PieceBounds(piece);
            float reach = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.15f;
            var center = new Vector3(bounds.center.x, piece.transform.position.y, bounds.center.z);
            return Beside(piece, center, reach, act);
        }

        /// <summary>
        /// Only runs without a spot and at most every 3 seconds. If the NPC stands within a
        /// bathtub's footprint, it glides out to a free side in 0.6 seconds and drops its path.
        /// </summary>
        private bool EscapeEnclosure()
        {
            if (_spot != null || Time.time < _nextEscape) return false;
            _nextEscape = Time.time + 3f;
            var pos = transform.position;
            int count = Physics.OverlapSphereNonAlloc(pos, 2.5f, Hits, PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var piece = Hits[i] != null ? Hits[i].GetComponentInParent<Piece>() : null;
                if (piece == null || Utils.GetPrefabName(piece.gameObject).IndexOf("bathtub", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var bounds = PieceBounds(piece);
                if (pos.x < bounds.min.x || pos.x > bounds.max.x || pos.z < bounds.min.z || pos.z > bounds.max.z) continue;
                var spot = Outside(piece, "");
                if (spot == null) continue;
                Tween(spot.Approach, transform.rotation, 0.6f, null, null);
                _path.Clear();
                _pathFails = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts distinct usable pieces by kind for display. One collider can add to several
        /// kinds. Fires here need not be burning, unlike in Pick.
        /// </summary>
        internal static void CountNearby(Vector3 center, float radius, out int seats, out int stations, out int fires, out int beds)
        {
            seats = stations = fires = beds = 0;
            int count = Physics.OverlapSphereNonAlloc(center, radius, Hits, PieceMask, QueryTriggerInteraction.Collide);
            var seen = new HashSet<Component>();
            for (int i = 0; i < count; i++)
            {
                var col = Hits[i];
                if (col == null) continue;
                var chair = PartOf<Chair>(col);
                if (chair != null && !chair.m_inShip && seen.Add(chair)) seats++;
                var station = PartOf<CraftingStation>(col);
                if (station != null && station.m_useAnimation > 0 && seen.Add(station)) stations++;
                var fire = PartOf<Fireplace>(col);
                if (fire != null && fire.GetComponent<Piece>() != null && seen.Add(fire)) fires++;
                var bed = PartOf<Bed>(col);
                if (bed != null && seen.Add(bed)) beds++;
            }
        }

        /// <summary>
        /// A spot is taken when a player stands within 0.8 m, or a seated player within 1.5 m. It
        /// is also taken when another NPC has published an act position within 0.6 m, is physically
        /// within 0.6 m, or, for training, has published a target within 0.5 m of this one.
        /// </summary>
        private bool Taken(Spot spot)
        {
            var pos = SpotPos(spot);
            bool training = spot.Act != null && spot.Act.StartsWith("train", StringComparison.Ordinal) && spot.Target != null;
            var targetPos = training ? spot.Target.transform.position : Vector3.zero;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = (player.transform.position - pos).sqrMagnitude;
                if (d < 0.8f * 0.8f || player.IsAttached() && d < 2.25f) return true;
            }
            foreach (var other in NpcComponent.All)
            {
                if (other == null || other == _npc || other.Zdo == null) continue;
                if ((other.Zdo.GetVec3(Hashes.ActPos, Vector3.zero) - pos).sqrMagnitude < 0.36f) return true;
                if (training && (other.Zdo.GetVec3(Hashes.ActTgt, Vector3.zero) - targetPos).sqrMagnitude < 0.25f) return true;
                if ((other.transform.position - pos).sqrMagnitude < 0.36f) return true;
            }
            return false;
        }

        /// <summary>
        /// A spot lapses when its target is gone or the day/night mode flipped. Day spots also end
        /// once their stay is over after arrival, while night spots have no end. Fires that went
        /// out and seats a player has sat in within 1 m also end it.
        /// </summary>
        private bool StillGood(Spot spot, bool night)
        {
            if (spot.Target == null || spot.Night != night) return false;
            if (spot.Arrived && !spot.Night && Time.time > spot.Until) return false;
            if (spot.Target is Fireplace fire && !fire.IsBurning()) return false;
            if (spot.Attach != null && Player.GetAllPlayers().Exists(p =>
                    p != null && p.IsAttached() && (p.transform.position - spot.Attach.position).sqrMagnitude < 1f))
                return false;
            return true;
        }

        /// <summary>
        /// Seats and beds turn in place for 0.35 seconds, then publish the act so the animator bool
        /// is on during the 0.55 second glide onto the moving attach point. Other spots turn toward
        /// Face in 0.4 seconds before publishing.
        /// </summary>
        private void Arrive(ZDO z, Spot spot)
        {
            spot.Arrived = true;
            _walking = false;
            if (spot.Attach != null)
            {
                var turn = Quaternion.LookRotation(Flatten(spot.Attach.forward, transform.forward));
                Tween(transform.position, turn, 0.35f, null, () =>
                {
                    z.Set(Hashes.Act, spot.Act);
                    Tween(spot.Attach.position, spot.Attach.rotation, 0.55f, spot.Attach, null);
                });
                return;
            }
            var face = Flatten(spot.Face - transform.position, transform.forward);
            Tween(transform.position, Quaternion.LookRotation(face), 0.4f, null, () => z.Set(Hashes.Act, spot.Act));
        }

        /// <summary>
        /// Up to 6 draws look for a mood different from the current one. If all match, it falls
        /// back to "fire_sit".
        /// </summary>
        private static string FireMood(string now, bool party)
        {
            var moods = party ? PartyMoods : WarmMoods;
            for (int i = 0; i < 6; i++)
            {
                string mood = moods[UnityEngine.Random.Range(0, moods.Length)];
                if (mood != now) return mood;
            }
            return "fire_sit";
        }

        /// <summary>
        /// Horizontal unit direction of v, or of the fallback when v is nearly vertical, or world
        /// forward as a last resort. This keeps LookRotation away from zero vectors.
        /// </summary>
        private static Vector3 Flatten(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            if (v.sqrMagnitude > 0.0001f) return v.normalized;
            fallback.y = 0f;
            if (fallback.sqrMagnitude > 0.0001f) return fallback.normalized;
            return Vector3.forward;
        }

        /// <summary>
        /// Starts a tween from the current pose and replaces any running one without calling its
        /// callback. Durations below 0.05 seconds are raised to avoid dividing by zero.
        /// </summary>
        private void Tween(Vector3 to, Quaternion rot, float time, Transform follow, Action done)
        {
            _tweening = true;
            _tweenStart = Time.time;
            _tweenTime = Mathf.Max(0.05f, time);
            _tweenFrom = transform.position;
            _tweenRotFrom = transform.rotation;
            _tweenTo = to;
            _tweenRotTo = rot;
            _tweenFollow = follow;
            _tweenDone = done;
        }

        /// <summary>
        /// Advances the tween with smoothstep easing. It returns true while running, so Move
        /// yields. The completion callback may start another tween, and the return value reports
        /// that so chained tweens keep control.
        /// </summary>
        private bool Tweening()
        {
            if (!_tweening) return false;
            _walking = false;
            float t = Mathf.Clamp01((Time.time - _tweenStart) / _tweenTime);
            float smooth = t * t * (3f - 2f * t);
            var to = _tweenFollow != null ? _tweenFollow.position : _tweenTo;
            var rot = _tweenFollow != null ? _tweenFollow.rotation : _tweenRotTo;
            transform.position = Vector3.Lerp(_tweenFrom, to, smooth);
            transform.rotation = Quaternion.Slerp(_tweenRotFrom, rot, smooth);
            if (t < 1f) return true;
            _tweening = false;
            var done = _tweenDone;
            _tweenDone = null;
            done?.Invoke();
            return _tweening;
        }

        private static Vector3 SpotPos(Spot spot)
        {
            return spot.Attach != null ? spot.Attach.position : spot.Approach;
        }

        /// <summary>
        /// Expired or destroyed entries are pruned only once the map holds more than 16, to limit
        /// work.
        /// </summary>
        private void Skip(Component target)
        {
            if (_skip.Count > 16)
            {
                var expired = new List<Component>();
                foreach (var entry in _skip)
                    if (entry.Key == null || entry.Value < Time.time) expired.Add(entry.Key);
                foreach (var key in expired) _skip.Remove(key);
            }
            _skip[target] = Time.time + 180f;
        }

        /// <summary>
        /// Frees the spot and clears the published act keys. A seated NPC waits 0.9 seconds in
        /// place and then glides back to the approach point facing away from the seat. Guards wait
        /// 240 to 480 seconds before picking again, others 6 to 18 seconds.
        /// </summary>
        private void Release(ZDO z)
        {
            if (_spot != null && _spot.Arrived && _spot.Attach != null)
            {
                var off = _spot.Approach;
                var face = Quaternion.LookRotation(Flatten(off - _spot.Attach.position, transform.forward));
                Tween(transform.position, transform.rotation, 0.9f, null, () => Tween(off, face, 0.5f, null, null));
            }
            _spot = null;
            _path.Clear();
            _nextPick = Time.time + (IsGuard ? UnityEngine.Random.Range(240f, 480f) : UnityEngine.Random.Range(6f, 18f));
            if (z.GetString(Hashes.Act, "").Length > 0) z.Set(Hashes.Act, "");
            if (z.GetVec3(Hashes.ActPos, Vector3.zero) != Vector3.zero) z.Set(Hashes.ActPos, Vector3.zero);
            if (z.GetVec3(Hashes.ActTgt, Vector3.zero) != Vector3.zero) z.Set(Hashes.ActTgt, Vector3.zero);
        }

        private bool SomeoneClose()
        {
            if (Time.time < _nextCloseCheck) return _close;
            _nextCloseCheck = Time.time + 0.5f;
            var pos = transform.position;
            // 9 is 3 m squared.
            _close = Player.GetAllPlayers().Exists(p => p != null && (p.transform.position - pos).sqrMagnitude < 9f);
            return _close;
        }

        /// <summary>
        /// Horizontal distance only, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }

        /// <summary>
        /// Runs on every client from the ZDO act, so remote copies animate the same as the owner.
        /// Attack playback and aborts run first. Then the bath flag, walk speed, act parameters,
        /// the loop emote, a pending greeting, gesture repeats, sipping, work sounds and the hand
        /// prop are updated in that order.
        /// </summary>
        private void Animate(ZDO z)
        {
            if (_anim == null || _anim.runtimeAnimatorController == null) return;
            string act = z.GetString(Hashes.Act, "");
            // Fire, training and fight states count as occupied. Greet uses _atFire to suppress
            // its gesture.
            _atFire = act.StartsWith("fire", StringComparison.Ordinal) || act.StartsWith("train", StringComparison.Ordinal) || act == "fight";
            AttackAnim(z);
            EndAttackAnim(z);
            ImpactFx();
            Bathing(HumanBody && act.EndsWith(BathTag, StringComparison.Ordinal));
            bool attached = act.StartsWith("attach_", StringComparison.Ordinal);
            bool moving = _speed > 0.2f && !attached;
            SetFloat("forward_speed", moving ? _speed : 0f);
            // Fire acts are played through loop emotes, not Activity, so only other acts reach it,
            // and none while moving.
            Activity(moving || act.StartsWith("fire", StringComparison.Ordinal) ? "" : act);

            // Priority for the loop: none while moving, sit or dance at fires, none for other
            // acts, none during a greeting or dressing, and otherwise the stored idle.
            string loop;
            if (moving) loop = "";
            else if (act == "fire_sit") loop = "sit";
            else if (act == "fire_dance") loop = "dance";
            else if (act.Length > 0) loop = "";
            else if (Time.time < _greetUntil || Dressing) loop = "";
            else loop = z.GetString(Hashes.Idle, "");

            if (loop != _loopOn)
            {
                if (_loopOn.Length > 0) SetBool("emote_" + _loopOn, false);
                // A loop change stops the old emote. The stop trigger is reset again before the
                // new emote, so it does not stay armed and cut the new one short.
                if (HasParam("emote_stop", AnimatorControllerParameterType.Trigger)) _anim.SetTrigger("emote_stop");
                _loopOn = loop;
                if (loop.Length > 0)
                {
                    if (HasParam("emote_stop", AnimatorControllerParameterType.Trigger)) _anim.ResetTrigger("emote_stop");
                    if (HasParam("emote_" + loop, AnimatorControllerParameterType.Bool)) _anim.SetBool("emote_" + loop, true);
                    else if (HasParam("emote_" + loop, AnimatorControllerParameterType.Trigger)) _anim.SetTrigger("emote_" + loop);
                    _nextOneshot = Time.time + UnityEngine.Random.Range(8f, 15f);
                }
            }

            // A greeting gesture waits until no loop is on. If it cannot play then, it is dropped,
            // not retried.
            if (_greetAnim != null && Time.time >= _greetAt && _loopOn.Length == 0)
            {
                if (!moving && act.Length == 0 && HasParam("emote_" + _greetAnim, AnimatorControllerParameterType.Trigger))
                {
                    if (HasParam("emote_stop", AnimatorControllerParameterType.Trigger)) _anim.ResetTrigger("emote_stop");
                    _anim.SetTrigger("emote_" + _greetAnim);
                }
                _greetAnim = null;
            }

            if (!moving && !Dressing && Gestures.Contains(_loopOn) && Time.time >= _nextOneshot)
            {
                _anim.SetTrigger("emote_" + _loopOn);
                _nextOneshot = Time.time + UnityEngine.Random.Range(8f, 15f);
            }

            // At fire_drink it sips every 5 to 9 seconds, toasting 40% of the time. Seated, except
            // in bed, it eats every 14 to 28 seconds half the time and shows a tankard for 2.8
            // seconds.
            if (!moving && Time.time >= _nextSip && (act == "fire_drink" || attached && act != "attach_bed"))
            {
                bool drinking = act == "fire_drink";
                _nextSip = Time.time + (drinking ? UnityEngine.Random.Range(5f, 9f) : UnityEngine.Random.Range(14f, 28f));
                if (drinking && UnityEngine.Random.value < 0.4f && HasParam("emote_toast", AnimatorControllerParameterType.Trigger))
                    _anim.SetTrigger("emote_toast");
                else if ((drinking || UnityEngine.Random.value < 0.5f) && HasParam("eat", AnimatorControllerParameterType.Trigger))
                {
                    _anim.SetTrigger("eat");
                    if (!drinking) _tankardUntil = Time.time + 2.8f;
                }
            }

            WorkSounds(z, !moving && act.StartsWith("craft:", StringComparison.Ordinal));
            // Tankard while drinking or sipping, hammer while crafting anywhere but a cauldron,
            // nothing when moving or non-human.
            HandProp(moving || !HumanBody ? ""
                : act == "fire_drink" || Time.time < _tankardUntil ? TankardPrefab
                : act.StartsWith("craft:", StringComparison.Ordinal) && !_atCauldron ? "Hammer" : "");
        }

        private bool Dressing => DressWindow.IsOpen && NpcEditor.Target == _npc;

        /// <summary>
        /// While crafting it finds the nearest station within 3 m of the act position and rescans
        /// when that position moves over 0.5 m. It marks the station in use every 0.5 seconds. At a
        /// forge it plays craft effects every 1.6 to 2.6 seconds if the local player is within 30
        /// m.
        /// </summary>
        private void WorkSounds(ZDO z, bool working)
        {
            if (!working)
            {
                _workStation = null;
                _atCauldron = _atForge = false;
                return;
            }
            var at = z.GetVec3(Hashes.ActPos, transform.position);
            if (_workStation == null || (at - _workAt).sqrMagnitude > 0.25f)
            {
                _workAt = at;
                _workStation = null;
                // 9 is 3 m squared, matching the search radius.
                float bestDist = 9f;
                int count = Physics.OverlapSphereNonAlloc(at, 3f, Hits, PieceMask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < count; i++)
                {
                    var station = Hits[i] != null ? PartOf<CraftingStation>(Hits[i]) : null;
                    if (station == null) continue;
                    float d = (station.transform.position - at).sqrMagnitude;
                    if (d >= bestDist) continue;
                    bestDist = d;
                    _workStation = station;
                }
                _atCauldron = _workStation != null &&
                    Utils.GetPrefabName(_workStation.gameObject).IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0;
                _atForge = _workStation != null &&
                    Utils.GetPrefabName(_workStation.gameObject).IndexOf("forge", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (_workStation == null || Time.time < _nextWorkSound) return;
            _nextWorkSound = Time.time + 0.5f;
            _workStation.PokeInUse();
            if (_atForge && Time.time >= _nextStrike && _workStation.m_craftItemEffects != null)
            {
                _nextStrike = Time.time + UnityEngine.Random.Range(1.6f, 2.6f);
                var player = Player.m_localPlayer;
                if (player != null && (player.transform.position - transform.position).sqrMagnitude < 900f)
                    _workStation.m_craftItemEffects.Create(_workStation.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>
        /// Strips any tag after '|': "attach_chair|bath" becomes "attach_chair".
        /// </summary>
        private static string Anim(string act)
        {
            int bar = act.IndexOf('|');
            return bar >= 0 ? act.Substring(0, bar) : act;
        }

        /// <summary>
        /// Keeps this NPC's VisEquipment in the shared Bathers set exactly while it bathes.
        /// </summary>
        private void Bathing(bool on)
        {
            if (_vis == null) _vis = GetComponent<VisEquipment>();
            if (_vis == null) return;
            if (on)
            {
                Bathers.Add(_vis);
                return;
            }
            if (Bathers.Count > 0) Bathers.Remove(_vis);
        }

        /// <summary>
        /// Shows the named item's "attach" child in the right hand and hides the real held item
        /// meanwhile. An empty name removes the prop and restores the held item. Changing the name
        /// destroys the old prop first, and colliders are stripped from the copy.
        /// </summary>
        private void HandProp(string prefabName)
        {
            if (_vis == null) _vis = GetComponent<VisEquipment>();
            if (_vis == null || _vis.m_rightHand == null) return;
            GameObject held = RightInstance(_vis);
            if (prefabName != _propName && _prop != null)
            {
                Destroy(_prop);
                _prop = null;
            }
            _propName = prefabName;
            if (prefabName.Length == 0)
            {
                if (held != null && !held.activeSelf) held.SetActive(true);
                return;
            }
            if (held != null && held.activeSelf) held.SetActive(false);
            if (_prop != null) return;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var attach = prefab != null ? prefab.transform.Find("attach") : null;
            if (attach == null) return;
            _prop = Instantiate(attach.gameObject, _vis.m_rightHand, false);
            _prop.name = "ValheimNPCs_HandProp";
            _prop.transform.localPosition = Vector3.zero;
            _prop.transform.localRotation = Quaternion.identity;
            foreach (var col in _prop.GetComponentsInChildren<Collider>(true)) Destroy(col);
            _prop.SetActive(true);
        }

        /// <summary>
        /// Cleans up shared and spawned state: the Bathers entry, the prop and every summon.
        /// </summary>
        private void OnDestroy()
        {
            if (_vis != null) Bathers.Remove(_vis);
            if (_prop != null) Destroy(_prop);
            if (_summons.Count > 0) ExpireSummons(true);
        }

        /// <summary>
        /// Applies an act to animator parameters once per change after undoing the previous one.
        /// attach_ acts set the bool named by the act without its tag, and "craft:N" sets the
        /// crafting int to N.
        /// </summary>
        private void Activity(string act)
        {
            if (act == _actOn) return;
            if (_actOn.StartsWith("attach_", StringComparison.Ordinal)) SetBool(Anim(_actOn), false);
            if (_actOn.StartsWith("craft:", StringComparison.Ordinal)) SetInt("crafting", 0);
            _actOn = act;
            if (act.StartsWith("attach_", StringComparison.Ordinal))
            {
                SetBool(Anim(act), true);
                return;
            }
            // Substring(6) skips "craft:", leaving the number.
            if (act.StartsWith("craft:", StringComparison.Ordinal) && int.TryParse(act.Substring(6), out int craft))
                SetInt("crafting", craft);
        }

        private void SetInt(string name, int v)
        {
            if (HasParam(name, AnimatorControllerParameterType.Int)) _anim.SetInteger(name, v);
        }

        /// <summary>
        /// Every parameter write is checked here so controllers lacking a parameter are skipped.
        /// The name→type map is rebuilt when the controller changes, and the name must also match
        /// the expected type.
        /// </summary>
        private bool HasParam(string name, AnimatorControllerParameterType type)
        {
            if (_anim == null) return false;
            if (_params == null || _paramsOf != _anim.runtimeAnimatorController)
            {
                _paramsOf = _anim.runtimeAnimatorController;
                _params = new Dictionary<string, AnimatorControllerParameterType>();
                foreach (var param in _anim.parameters) _params[param.name] = param.type;
            }
            return _params.TryGetValue(name, out var found) && found == type;
        }

        private void SetBool(string name, bool v)
        {
            if (HasParam(name, AnimatorControllerParameterType.Bool)) _anim.SetBool(name, v);
        }

        private void SetFloat(string name, float v)
        {
            if (HasParam(name, AnimatorControllerParameterType.Float)) _anim.SetFloat(name, v);
        }

        /// <summary>
        /// Greets the local player once per approach. That happens within 5 m, re-armed after the
        /// player leaves 8 m, with at least 12 seconds between greetings and never while UI is
        /// open. When closed it shows the closed text instead, otherwise the text with the player's
        /// name filled in. A gesture follows only if the NPC is idle.
        /// </summary>
        private void Greet(ZDO z)
        {
            var player = Player.m_localPlayer;
            if (player == null || Chat.instance == null) return;
            float dist = (player.transform.position - transform.position).sqrMagnitude;
            if (dist > GreetLeave * GreetLeave) _playerNear = false;
            if (_playerNear || dist > GreetDistance * GreetDistance) return;
            if (Time.time - _lastGreet < GreetCooldown || UiState.AnyOpen) return;
            // Marked as greeted before the empty check, so an NPC with no greeting does not
            // re-check every frame.
            _playerNear = true;
            string greeting = z.GetString(Hashes.Greet, "");
            if (string.IsNullOrEmpty(greeting)) return;
            _lastGreet = Time.time;
            _faceUntil = Time.time + 4f;
            if (!IsOpen(z)) greeting = ClosedText(z);
            else greeting = greeting.Replace("{nome}", player.GetPlayerName()).Replace("{name}", player.GetPlayerName());
            try
            {
                Chat.instance.SetNpcText(gameObject, Vector3.up * (_npc.HeadHeight + 0.2f),
                    25f, 6f, "", QuestText.Loc(greeting), false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Fala do NPC: " + e.Message);
            }
            string anim = z.GetString(Hashes.GreetAnim, "");
            if (anim.Length == 0) anim = "wave";
            if (_anim != null && anim != "none" && !Walking && _actOn.Length == 0 && !_atFire && !Dressing)
            {
                bool looping = _loopOn.Length > 0;
                _greetAnim = anim;
                // If a loop is on, the gesture waits 0.4 seconds for the loop to stop and idle
                // loops stay off for 5 seconds instead of 3.
                _greetAt = Time.time + (looping ? 0.4f : 0f);
                _greetUntil = Time.time + (looping ? 5f : 3f);
            }
        }

        /// <summary>
        /// Shows the opening hour as two digits, so 7 becomes "07h".
        /// </summary>
        internal static string ClosedText(ZDO z)
        {
            return Translations.F("npc_closed", new object[] { z.GetInt(Hashes.Open, 0).ToString("00") + "h" });
        }

        /// <summary>
        /// Turns the head toward the nearest player within 6 m through an IK component on the
        /// animator's object. That component is recreated when the body changes. The target is
        /// rescanned every 0.3 seconds, and players more than 0.3 m behind the NPC are not looked
        /// at. Weight fades at 1.5 per second, about 0.67 seconds from 0 to 1.
        /// </summary>
        private void LookTick()
        {
            if (Plugin.IsHeadless || _anim == null) return;
            if (_lookIK == null || _lookIK.gameObject != _anim.gameObject)
            {
                if (_lookIK != null) Destroy(_lookIK);
                _lookIK = _anim.GetComponent<NpcLookIK>() ?? _anim.gameObject.AddComponent<NpcLookIK>();
            }
            if (Time.time >= _nextLookScan)
            {
                _nextLookScan = Time.time + 0.3f;
                _lookAt = LookTarget();
            }
            bool look = HumanBody && _lookAt != null && Plugin.LookAtPlayer != null && Plugin.LookAtPlayer.Value && CanLook();
            if (look)
            {
                var eye = _lookAt.GetEyePoint();
                if (transform.InverseTransformPoint(eye).z < -0.3f) look = false;
                else _lookIK.Target = Vector3.Lerp(_lookIK.Target == Vector3.zero ? eye : _lookIK.Target, eye, Time.deltaTime * 5f);
            }
            _lookIK.Weight = Mathf.MoveTowards(_lookIK.Weight, look ? 1f : 0f, Time.deltaTime * 1.5f);
        }

        /// <summary>
        /// No looking while dressing, fighting, being edited or lying in bed.
        /// </summary>
        private bool CanLook()
        {
            if (Dressing || _fighting || ConfigWindow.IsOpen && NpcEditor.Target == _npc) return false;
            var z = Zdo;
            return (z != null ? z.GetString(Hashes.Act, "") : "") != "attach_bed";
        }

        /// <summary>
        /// Nearest living player strictly inside LookRange, or null.
        /// </summary>
        private Player LookTarget()
        {
            Player best = null;
            float bestDist = LookRange * LookRange;
            var pos = transform.position;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                float d = (player.transform.position - pos).sqrMagnitude;
                if (d >= bestDist) continue;
                bestDist = d;
                best = player;
            }
            return best;
        }
    }
}
