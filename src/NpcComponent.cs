/*
 * Holds one NPC's settings (name, roles, dialog, quests, id, access rule, name style, travel
 * target) in its networked ZDO, and reads them through properties that return defaults when there
 * is no valid ZDO. Awake registers the instance in a static list, sets up the animator, adds
 * helper components and gives the owner a short id. Start seeds the role's default look once. Each
 * frame, LateUpdate eases the visual to face the local player, and NpcStraighten resets that
 * visual early in the next frame while it is turned. Hover and Interact send admins to the dress
 * or config window and others through the access check to the NPC window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimNPCs.UI;

namespace ValheimNPCs
{
    public class NpcComponent : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO keys, so every client reads the same values for this NPC.
        /// </summary>
        internal const string KName = "vnpc_name";
        internal const string KRoles = "vnpc_roles";
        internal const string KDialog = "vnpc_dialog";
        internal const string KQuests = "vnpc_quests";
        internal const string KUid = "vnpc_uid";
        internal const string KAccess = "vnpc_access";
        internal const string KNameSize = "vnpc_namesize";
        internal const string KNameColor = "vnpc_namecolor";
        internal const string KTravel = "vnpc_travel";
        /// <summary>
        /// A stored size of 0 or less means unset; positive values are clamped, so 80 becomes 60
        /// and 5 becomes 14.
        /// </summary>
        internal const int DefaultNameSize = 22;
        internal const int MinNameSize = 14;
        internal const int MaxNameSize = 60;
        /// <summary>
        /// Bit flags combined by OR into the value stored under KRoles.
        /// </summary>
        internal const int RoleQuest = 1 << 0;
        internal const int RoleBank = 1 << 1;
        internal const int RoleAuction = 1 << 2;
        internal const int RoleMail = 1 << 3;
        internal const int RoleVip = 1 << 4;
        internal const int RoleGuild = 1 << 5;
        internal const int RoleRank = 1 << 6;
        internal const int RoleTerritory = 1 << 7;
        internal const int RoleShop = 1 << 8;
        internal const int RoleBoard = 1 << 9;
        internal const int RoleTravel = 1 << 10;
        internal const int RoleTransmog = 1 << 11;
        internal const int RoleGuard = 1 << 12;
        /// <summary>
        /// Registry of live NPCs: added in Awake, removed in OnDestroy.
        /// </summary>
        internal static readonly List<NpcComponent> All = new List<NpcComponent>();
        /// <summary>
        /// The order here sets which flag Function reports when several are set.
        /// </summary>
        internal static readonly int[] AllRoles = new[]
        {
            RoleQuest, RoleBank, RoleAuction, RoleMail, RoleVip, RoleGuild, RoleRank,
            RoleTerritory, RoleShop, RoleBoard, RoleTravel, RoleTransmog,
            RoleGuard
        };
        private static readonly char[] Comma = { ',' };

        internal ZNetView NView;
        private Animator _anim;
        private NpcLife _life;
        private NpcBody _body;
        private Quaternion _look;
        private Transform _lookVis;
        private bool _turned;

        /// <summary>
        /// Found or added on first use, then cached.
        /// </summary>
        internal NpcBody Body => _body != null
            ? _body
            : (_body = GetComponent<NpcBody>() ?? gameObject.AddComponent<NpcBody>());

        internal Vector3 HomePos
        {
            get
            {
                // A zero vector counts as unset, so the NPC's current position is returned
                // instead.
                var p = Zdo?.GetVec3("vnpc_daypos", Vector3.zero) ?? Vector3.zero;
                return p != Vector3.zero ? p : transform.position;
            }
        }

        internal float HeadHeight => Body.Height;

        internal ZDO Zdo => NView != null && NView.IsValid() ? NView.GetZDO() : null;
        /// <summary>
        /// Name falls back to "NPC" for quest matching, while ShownName may be empty, which drops
        /// the name line from the hover text.
        /// </summary>
        internal string Name => Zdo?.GetString(KName, "") is string s && s.Length > 0 ? s : "NPC";
        internal string ShownName => (Zdo?.GetString(KName, "") ?? "").Trim();
        internal string Dialog => Zdo?.GetString(KDialog, "") ?? "";
        // Display size of the NPC name above them, in points.
        internal int NameSize
        {
            get
            {
                var v = Zdo?.GetInt(KNameSize, 0) ?? 0;
                return v > 0 ? Mathf.Clamp(v, MinNameSize, MaxNameSize) : DefaultNameSize;
            }
        }
        // Display colour of the NPC name above them (white when not set).
        internal Color NameColor
        {
            get
            {
                return ColorUtility.TryParseHtmlString(Zdo?.GetString(KNameColor, "") ?? "", out var c)
                    ? c
                    : Color.white;
            }
        }
        internal string Uid => Zdo?.GetString(KUid, "") ?? "";
        internal int Roles => Zdo?.GetInt(KRoles, 0) ?? 0;
        // The NPC's single function (0 = plain): the first role flag that is set.
        internal int Function
        {
            get
            {
                // Example: Roles = RoleBank | RoleShop = 2 + 256 = 258; RoleQuest is not set,
                // RoleBank is, so 2 is returned.
                var r = Roles;
                foreach (var f in AllRoles)
                    if ((r & f) != 0) return f;
                return 0;
            }
        }
        internal string Access => Zdo?.GetString(KAccess, "") ?? "";
        // Where the travel NPC ferries to.
        internal string Travel => Zdo?.GetString(KTravel, "") ?? "";
        // Access caveats: opening hours, vip, tag, race, or guild. False (and why) returned when denied.
        internal bool CanUse(out string reason)
        {
            reason = null;
            // Opening hours are checked first and only for non-admins, so a closed NPC shows its
            // closed text whatever the access rule.
            if (!Client.IsAdmin && !NpcLife.IsOpen(Zdo)) { reason = NpcLife.ClosedText(Zdo); return false; }
            var a = Access;
            // Admins skip every rule. Recognised forms are "vip", "tag:X", "race:X" and "guild:X";
            // any other text is allowed.
            if (Client.IsAdmin || string.IsNullOrEmpty(a)) return true;
            if (a == "vip")
            {
                if (Client.IsVip) return true;
                reason = Translations.Get("msg_npc_vip_only"); return false;
            }
            if (a.StartsWith("tag:", StringComparison.Ordinal))
            {
                var tag = a.Substring(4);
                if (string.Equals(Client.MyTag, tag, StringComparison.OrdinalIgnoreCase)) return true;
                reason = Translations.F("msg_npc_tag_only", tag); return false;
            }
            if (a.StartsWith("race:", StringComparison.Ordinal))
            {
                var rid = a.Substring(5);
                // A race id with no keys does not restrict anyone.
                if (RaceMods.Keys(rid).Count == 0 || RaceMods.LocalMatches(rid)) return true;
                reason = Translations.F("msg_npc_race_only", RaceMods.Labels(rid)); return false;
            }
            if (a.StartsWith("guild:", StringComparison.Ordinal))
            {
                var guild = a.Substring(6);
                // Guest-only clients count as having no guild, so a guild rule always denies them.
                var g = Client.GuestOnly ? null : Client.MyGuild;
                if (g != null && (string.Equals(g.name, guild, StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(g.tag, guild, StringComparison.OrdinalIgnoreCase)))
                    return true;
                reason = Translations.F("msg_npc_guild_only", guild); return false;
            }
            return true;
        }
        /// <summary>
        /// Example: "q1, ,q2," gives ["q1", "q2"]; blank entries are dropped either by the split or
        /// by the length filter.
        /// </summary>
        internal List<string> QuestIds => (Zdo?.GetString(KQuests, "") ?? "")
            .Split(Comma, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        internal bool Is(string target) => QuestRules.Match(target, Uid) || QuestRules.Match(target, Name);
        // Turn-in rule: the quest's own turnInNpc wins over the NPC's quest-giver role.
        internal bool CanTurnIn(QuestDef def)
        {
            // A quest naming its turn-in NPC can only be turned in there; otherwise any NPC that
            // offers it accepts it.
            if (!string.IsNullOrEmpty(def.turnInNpc)) return Is(def.turnInNpc);
            return Offers(def);
        }
        internal bool Offers(QuestDef def) => Client.Offers(def, Uid, Name, QuestIds);

        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            _anim = GetComponentInChildren<Animator>(true);
            if (_anim != null)
            {
                // Root motion is off so the animator cannot move the NPC.
                _anim.applyRootMotion = false;
                _anim.fireEvents = false;
                // Off-screen the state machine keeps running, but transforms are not written.
                _anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            All.Add(this);
            _body = GetComponent<NpcBody>() ?? gameObject.AddComponent<NpcBody>();
            if (RaceMods.Any && GetComponent<NpcRace>() == null)
                gameObject.AddComponent<NpcRace>();
            if (GetComponent<NpcStraighten>() == null)
                gameObject.AddComponent<NpcStraighten>();
            var zdo = Zdo;
            // Only the owner writes the id: the first 8 of the 32 hex digits of a new Guid.
            if (zdo != null && NView.IsOwner() && string.IsNullOrEmpty(zdo.GetString(KUid, "")))
                zdo.Set(KUid, Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        private void Start()
        {
            SetAnimBool("onGround", true);
            // Pick up the NPC role's saved default appearance once NView owns the ZDO.
            var zdo = Zdo;
            // Runs only while the ZDO's vnpc_init value is 0 and this client owns it.
            if (zdo != null && NView.IsOwner() && zdo.GetInt("vnpc_init", 0) == 0)
                NpcEditor.InitDefaults(zdo);
        }

        private void OnDestroy() => All.Remove(this);

        private void SetAnimBool(string param, bool value)
        {
            // The bool is set only if the controller has a Bool parameter of that name; otherwise
            // nothing happens.
            if (_anim == null || _anim.runtimeAnimatorController == null) return;
            foreach (var p in _anim.parameters)
            {
                if (p.name == param && p.type == AnimatorControllerParameterType.Bool)
                    _anim.SetBool(param, value);
            }
        }

        // While turned, put the head's visual back to its base rotation.
        internal void Straighten()
        {
            // Nothing to undo unless LateUpdate left the visual turned.
            if (!_turned || _lookVis == null) return;
            _lookVis.localRotation = Body.VisualBase;
        }

        private void LateUpdate()
        {
            if (Plugin.IsHeadless) return; // a dedicated server's NPC stays level
            var body = Body;
            var vis = body.Visual;
            // With look-at off or no visual, the head is put back to base once and the turned
            // state cleared.
            if (Plugin.LookAtPlayer == null || !Plugin.LookAtPlayer.Value || vis == null)
            {
                if (_turned && _lookVis != null) _lookVis.localRotation = body.VisualBase;
                _turned = false;
                return;
            }
            // When the visual object changes, easing restarts from its current rotation.
            if (vis != _lookVis)
            {
                _lookVis = vis;
                _look = vis.localRotation;
            }

            var target = body.VisualBase;
            var p = Player.m_localPlayer;
            if (_life == null) _life = GetComponent<NpcLife>();
            // The NPC turns only while its window is open or its life component reports
            // FacingGreet, and never while it walks or is occupied.
            bool facing = NpcWindow.Npc == this || (_life != null && _life.FacingGreet);
            if (p != null && facing && (_life == null || (!_life.Walking && !_life.Occupied)))
            {
                var toP = p.transform.position - transform.position;
                toP.y = 0f;
                // 25 is 5 squared, so the player must be within 5 m horizontally and more than 0.1
                // m away; the world look rotation is brought into the NPC's local frame.
                if (toP.sqrMagnitude < 25f && toP.sqrMagnitude > 0.01f)
                    target = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(toP);
            }

            // Settled at base and already at target: nothing to write.
            if (!_turned && Quaternion.Dot(_look, target) > 0.99999f) return;
            if (Quaternion.Dot(_look, target) <= 0.99999f)
                _look = Quaternion.Slerp(_look, target, Time.deltaTime * 4f);

            vis.localRotation = _look;
            // While settled the straighten pass skips us, so our rotation is final.
            _turned = Quaternion.Dot(_look, body.VisualBase) < 0.99999f;
        }

        // Hover text: the NPC's own name, then "[E] Talk". Admins also see the alt-hold shortcuts.
        public string GetHoverText()
        {
            var z = Zdo;
            // No hover text without a valid ZDO.
            if (z == null) return "";
            var name = ShownName;
            var line = name.Length > 0 ? name + "\n" : "";
            line += "[<color=yellow><b>$KEY_Use</b></color>] " + Translations.Get("hover_talk");
            if (Client.IsAdmin)
            {
                line += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Translations.Get("hover_config");
                line += "\n[<color=yellow><b>Alt + $KEY_Use</b></color>] " + Translations.Get("hover_dress");
            }
            return QuestText.Loc(line);
        }
        public string GetHoverName() => ShownName;
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Physical Alt keys, separate from the alt argument, which Interact treats as the AltPlace
        /// shortcut.
        /// </summary>
        private static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holds, other players and NPCs without a ZDO are ignored.
            if (hold || user != Player.m_localPlayer || Zdo == null) return false;
            // Admin: Alt + [E] opens the dress menu, AltPlace + [E] the config.
            if (Client.IsAdmin && AltHeld) { DressWindow.Open(this); return true; }
            if (Client.IsAdmin && alt) { ConfigWindow.Open(this); return true; }
            // A denied use still returns true: the press is consumed and the reason shown.
            if (!CanUse(out var denied)) { Client.Show(denied); return true; }
            NpcWindow.Open(this);
            return true;
        }

        /// <summary>
        /// Using an item on the NPC is never handled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // Runs early among Update callbacks.
    [DefaultExecutionOrder(-10000)]
    internal class NpcStraighten : MonoBehaviour
    {
        /// <summary>
        /// Calls Straighten each Update on the NpcComponent of the same object, before Update
        /// callbacks of default order.
        /// </summary>
        private NpcComponent _npc;
        private void Awake() => _npc = GetComponent<NpcComponent>();
        private void Update() { if (_npc != null) _npc.Straighten(); }
    }
}
