/*
 * Swaps an NPC's visible body between its own human model and a stripped copy of another game
 * prefab, chosen by a prefab name and a scale stored on the NPC's ZDO. Update polls those two
 * values and calls Apply when either changes. Apply either re-enables the human visual or builds a
 * copy through BuildCreature, which removes physics and scripts, dresses the copy with the
 * prefab's gear and then drops scripts from outside the game and Unity. Callers read Anim, Visual,
 * VisualBase, Height and Human, and Version rises each time those are replaced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimNPCs.UI;

namespace ValheimNPCs;

internal class NpcBody : MonoBehaviour
{
    public NpcBody() {}

    internal const string KBody = "vnpc_body";
    internal const string KScale = "vnpc_scale";
    /// <summary>
    /// Bounds for the scale read from the ZDO; MinScale is also added to Height as a margin above
    /// the body.
    /// </summary>
    internal const float MinScale = 0.3f;
    internal const float MaxScale = 3f;
    /// <summary>
    /// Hashed keys used to read the body name and scale from the ZDO.
    /// </summary>
    private static readonly int HBody = StringExtensionMethods.GetStableHashCode(KBody);
    private static readonly int HScale = StringExtensionMethods.GetStableHashCode(KScale);
    /// <summary>
    /// Looked up by reflection; RefreshVisuals invokes it with ?. so a failed lookup leaves this
    /// null and the call is skipped.
    /// </summary>
    private static readonly MethodInfo UpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals", null, null);
    private static readonly Assembly GameAssembly = typeof(VisEquipment).Assembly;
    /// <summary>
    /// Cache of the RequireComponent types per script type, filled by RequiresOf.
    /// </summary>
    private static readonly Dictionary<Type, Type[]> Requires = new Dictionary<Type, Type[]>();
    private NpcComponent _npc;
    private Animator _humanAnim;
    private GameObject _humanVisual;
    private GameObject _creature;
    /// <summary>
    /// Null until the first Apply, so even an empty body name differs from it and triggers that
    /// first Apply.
    /// </summary>
    private string _shown;
    /// <summary>
    /// Time before which Update skips polling.
    /// </summary>
    private float _next;
    private Quaternion _humanBase = Quaternion.identity;
    /// <summary>
    /// -1 forces the first Apply; until then Scale reports 1.
    /// </summary>
    private float _shownScale = -1f;
    private static ZNetView _noNet;

    internal Animator Anim { get; private set; }
    internal Transform Visual { get; private set; }
    internal Quaternion VisualBase { get; private set; } = Quaternion.identity;
    internal bool Human { get; private set; } = true;
    internal string Prefab => _shown ?? "";
    internal float Scale => _shownScale > 0f ? _shownScale : 1f;
    internal float Height { get; private set; } = 2.2f;
    internal int Version { get; private set; }

    private void Awake()
    {
        // Keeps the human animator, its object and its starting rotation so Apply can restore them
        // when no other body is chosen.
        _npc = GetComponent<NpcComponent>();
        _humanAnim = GetComponentInChildren<Animator>(true);
        _humanVisual = _humanAnim ? _humanAnim.gameObject : null;
        if (_humanAnim) _humanBase = _humanAnim.transform.localRotation;
        Anim = _humanAnim;
        Visual = _humanAnim ? _humanAnim.transform : null;
        VisualBase = _humanBase;
    }

    private void Update()
    {
        if (Time.time < _next) return;
        // Polls at most twice a second.
        _next = Time.time + 0.5f;
        var zdo = _npc ? _npc.Zdo : null;
        if (zdo == null || ZNetScene.instance == null) return;
        var body = zdo.GetString(HBody, "");
        // A stored 5 becomes 3 and a stored 0.1 becomes 0.3.
        var scale = Mathf.Clamp(zdo.GetFloat(HScale, 1f), MinScale, MaxScale);
        // Approximately keeps tiny float differences from rebuilding the body.
        if (body == _shown && Mathf.Approximately(scale, _shownScale)) return;
        Apply(body, scale);
    }

    private void Apply(string body, float scale)
    {
        _shown = body;
        _shownScale = scale;
        // The previous copy is always removed first, whichever branch follows.
        if (_creature != null) { Destroy(_creature); _creature = null; }
        var prefab = body.Length > 0 ? ZNetScene.instance.GetPrefab(body) : null;
        // An empty name, an unknown prefab, or a prefab that is neither a character with a visual
        // nor an item falls back to the human body.
        if (!CanBe(prefab))
        {
            if (_humanVisual) { _humanVisual.SetActive(true); _humanVisual.transform.localScale = Vector3.one * scale; }
            Anim = _humanAnim;
            Visual = _humanAnim ? _humanAnim.transform : null;
            VisualBase = _humanBase;
            Human = true;
            // A scale of 1.5 gives a height of 3.3.
            Height = 2.2f * scale;
            Version++;
            return;
        }

        _creature = BuildCreature(prefab, transform, scale);
        if (_humanVisual != null) _humanVisual.SetActive(false);
        Anim = _creature.GetComponentInChildren<Animator>(true);
        if (Anim != null)
        {
            // Root motion is off so animations do not move the NPC, and events are off because
            // most scripts on the copy are removed or disabled.
            Anim.applyRootMotion = false;
            Anim.fireEvents = false;
            Anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            SetBool(Anim, "onGround", true);
        }
        Visual = Anim != null ? Anim.transform : _creature.transform;
        // Captured after building so callers can rotate Visual relative to its starting pose.
        VisualBase = Visual.localRotation;
        Human = false;
        // For a character with a capsule whose top is at 2, a prefab y scale of 1 and scale 1.5,
        // this gives 2 * 1 * 1.5 + 0.3 = 3.3; items use their measured renderer height instead.
        Height = IsItem(prefab) ? StandOnGround(_creature) + MinScale : HeightOf(prefab) * prefab.transform.localScale.y * scale + MinScale;
        Version++;
    }

    /// <summary>
    /// A single ZNetView on an inactive object that survives scene loads, given to copied
    /// VisEquipment so the copy uses it instead of a network view of its own.
    /// </summary>
    private static ZNetView NoNet
    {
        get
        {
            if (_noNet != null) return _noNet;
            var holder = new GameObject("ValheimNPCs_NoNet");
            holder.SetActive(false);                   // Awake só corre ao ser ativado
            DontDestroyOnLoad(holder);
            return _noNet = holder.AddComponent<ZNetView>();
        }
    }

    internal static GameObject BuildCreature(GameObject prefab, Transform parent, float scale)
    {
        // The copy is made under an inactive holder, so its Awake methods do not run while it is
        // being stripped.
        var holder = new GameObject("ValheimNPCs_BodyHolder");
        holder.SetActive(false);
        var go = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
        go.name = "ValheimNPCs_Body";
        // Joints go before rigidbodies because Unity will not remove a component that another
        // component still requires.
        foreach (var joint in go.GetComponentsInChildren<Joint>(true))
            UnityEngine.Object.DestroyImmediate(joint);
        Strip(go);
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(col);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(rb);
        // Deactivated before leaving the holder so it stays inactive until the cleanup is done.
        go.SetActive(false);
        var vis = go.GetComponent<VisEquipment>();
        if (vis != null)
            vis.m_nViewOverride = NoNet;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Scales relative to the prefab's own scale.
        go.transform.localScale = prefab.transform.localScale * scale;
        UnityEngine.Object.Destroy(holder);
        go.SetActive(true);
        // Records which renderers are enabled before dressing; CleanForeign restores exactly these
        // flags, while renderers added by dressing are not in the map and stay as they are.
        var shown = Shown(go);
        Dress(go, prefab);
        CleanForeign(go, shown);
        // Removed after dressing, so the equipment it attached stays but is no longer updated.
        if (vis != null) UnityEngine.Object.DestroyImmediate(vis);
        return go;
    }

    private static Dictionary<Renderer, bool> Shown(GameObject go)
    {
        var map = new Dictionary<Renderer, bool>();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            map[r] = r.enabled;
        return map;
    }

    /// <summary>
    /// Destroys scripts whose assembly is neither the game's nor one whose name starts with Unity,
    /// and removes child objects whose name has a fixed prefix, then puts back the recorded
    /// renderer flags.
    /// </summary>
    private static void CleanForeign(GameObject go, Dictionary<Renderer, bool> shown)
    {
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var asm = mb.GetType().Assembly;
            if (asm == GameAssembly || asm.GetName().Name.StartsWith("Unity", StringComparison.Ordinal)) continue;
            UnityEngine.Object.DestroyImmediate(mb);
        }
        foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            if (tr != null && tr != go.transform && tr.name.StartsWith("LNE_RaceVisual_", StringComparison.Ordinal))
                UnityEngine.Object.DestroyImmediate(tr.gameObject);
        foreach (var kv in shown) if (kv.Key != null) kv.Key.enabled = kv.Value;
    }

    /// <summary>
    /// Destroys every script except VisEquipment that no other remaining script on the same object
    /// requires. For example, if A requires B, the first pass may only remove A and a later pass
    /// removes B. It runs at most 8 passes and stops early after a pass that removes nothing.
    /// Scripts still required after that are disabled, not destroyed.
    /// </summary>
    private static void Strip(GameObject go)
    {
        var scripts = new List<MonoBehaviour>();
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && !(mb is VisEquipment)) scripts.Add(mb);
        for (int pass = 0; pass < 8 && scripts.Count > 0; pass++)
        {
            var removed = false;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int k = scripts.Count - 1; k >= 0; k--)
            {
                var script = scripts[k];
                // Entries already destroyed, for example along with an earlier object, are dropped
                // from the list.
                if (script == null) { scripts.RemoveAt(k); continue; }
                if (Needed(script, scripts)) continue;
                UnityEngine.Object.DestroyImmediate(script);
                scripts.RemoveAt(k);
                removed = true;
            }
            if (!removed) break;
        }
        foreach (var script in scripts) if (script != null) script.enabled = false;
    }

    /// <summary>
    /// True when another listed script on the same object requires this script's type or one of its
    /// base types.
    /// </summary>
    private static bool Needed(MonoBehaviour mb, List<MonoBehaviour> left)
    {
        var type = mb.GetType();
        foreach (var other in left)
        {
            if (other == null || other == mb || other.gameObject != mb.gameObject) continue;
            foreach (var required in RequiresOf(other.GetType()))
                if (required.IsAssignableFrom(type)) return true;
        }
        return false;
    }

    private static Type[] RequiresOf(Type t)
    {
        if (Requires.TryGetValue(t, out var cache)) return cache;
        var acc = new List<Type>();
        // Inherited RequireComponent attributes count too, and each attribute can name up to three
        // types.
        foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var type in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                if (type != null) acc.Add(type);
        return Requires[t] = acc.ToArray();
    }

    /// <summary>
    /// Gathers the first random set, the default items and the first entry of each random weapon,
    /// armour and shield list, then equips each item in the VisEquipment slot that matches its
    /// type. Items of other types are skipped. A failed item is only logged at debug level and does
    /// not stop the rest.
    /// </summary>
    private static void Dress(GameObject go, GameObject prefab)
    {
        var vis = go.GetComponent<VisEquipment>();
        var hum = prefab.GetComponent<Humanoid>();
        if (vis == null || hum == null) return;
        var items = new List<GameObject>();
        if (hum.m_randomSets != null && hum.m_randomSets.Length != 0 && hum.m_randomSets[0].m_items != null)
            items.AddRange(hum.m_randomSets[0].m_items);
        if (hum.m_defaultItems != null)
            items.AddRange(hum.m_defaultItems);
        if (hum.m_randomWeapon != null && hum.m_randomWeapon.Length != 0) items.Add(hum.m_randomWeapon[0]);
        if (hum.m_randomArmor != null && hum.m_randomArmor.Length != 0) items.Add(hum.m_randomArmor[0]);
        if (hum.m_randomShield != null && hum.m_randomShield.Length != 0) items.Add(hum.m_randomShield[0]);
        foreach (var item in items)
        {
            var data = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (data == null) continue;
            string setter;
            switch (data.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: setter = "SetHelmetItem"; break;
                case ItemDrop.ItemData.ItemType.Chest: setter = "SetChestItem"; break;
                case ItemDrop.ItemData.ItemType.Legs: setter = "SetLegItem"; break;
                case ItemDrop.ItemData.ItemType.Shoulder: setter = "SetShoulderItem"; break;
                case ItemDrop.ItemData.ItemType.Utility: setter = "SetUtilityItem"; break;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield: setter = "SetLeftItem"; break;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: setter = "SetRightItem"; break;
                default: continue;
            }
            try { NpcEditor.CallVis(vis, setter, item.name, 0); }
            catch (Exception e) { Plugin.Log.LogDebug("Corpo " + prefab.name + ": " + e.Message); }
        }
        try { RefreshVisuals(vis); }
        catch (Exception e) { Plugin.Log.LogDebug("Corpo " + prefab.name + ": " + e.Message); }
    }

    private static void RefreshVisuals(VisEquipment vis)
    {
        UpdateVisuals?.Invoke(vis, null);
    }

    /// <summary>
    /// A prefab can be used as a body if it is a character with a visual or a standalone item with
    /// a renderer.
    /// </summary>
    internal static bool CanBe(GameObject prefab) => VisualOf(prefab) != null || IsItem(prefab);

    /// <summary>
    /// Excludes anything with a Character, so creatures that carry an ItemDrop still go through
    /// VisualOf.
    /// </summary>
    internal static bool IsItem(GameObject prefab) =>
        prefab != null && prefab.GetComponent<ItemDrop>() != null && prefab.GetComponent<Character>() == null &&
        prefab.GetComponentInChildren<Renderer>(true) != null;

    /// <summary>
    /// Combines the bounds of enabled mesh and skinned renderers and moves the copy so that their
    /// lowest point sits at the parent's height. If the lowest point is at 10.2 and the parent is
    /// at 10, the copy moves down 0.2. It returns the combined height, never below MinScale, or 1
    /// when no such renderer is found.
    /// </summary>
    private static float StandOnGround(GameObject go)
    {
        var found = false;
        Bounds bounds = default;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled) continue;
            switch (r)
            {
                case MeshRenderer _:
                case SkinnedMeshRenderer _:
                    if (found) bounds.Encapsulate(r.bounds);
                    else bounds = r.bounds;
                    found = true;
                    break;
            }
        }
        if (!found) return 1f;
        var parent = go.transform.parent;
        var baseY = parent != null ? parent.position.y : 0f;
        go.transform.position += Vector3.up * (baseY - bounds.min.y);
        return Mathf.Max(MinScale, bounds.size.y);
    }

    /// <summary>
    /// Returns null for non-characters, players and other NPCs; otherwise it returns a child named
    /// Visual, or else an animator object other than the root.
    /// </summary>
    internal static GameObject VisualOf(GameObject prefab)
    {
        if (prefab == null || prefab.GetComponent<Character>() == null ||
            prefab.GetComponent<Player>() != null || prefab.GetComponent<NpcComponent>() != null) return null;
        var visual = prefab.transform.Find("Visual");
        if (visual != null) return visual.gameObject;
        var animator = prefab.GetComponentInChildren<Animator>(true);
        return animator != null && animator.gameObject != prefab ? animator.gameObject : null;
    }

    private static float HeightOf(GameObject prefab)
    {
        var col = prefab.GetComponent<CapsuleCollider>();
        // Uses the top of the capsule, so a center of 0.9 and a height of 1.8 give 1.8; without a
        // capsule it uses 2.
        return col != null ? col.center.y + col.height * 0.5f : 2f;
    }

    private static void SetBool(Animator a, string name, bool v)
    {
        // Sets the value only when the controller has a bool with that name.
        foreach (var p in a.parameters)
            if (p.name == name && p.type == AnimatorControllerParameterType.Bool) a.SetBool(name, v);
    }

    /// <summary>
    /// Returns the first default item, then the first random weapon, that has an attack with an
    /// animation name; it returns null when there is no such item, no Humanoid, or no scene.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData AttackOf(string body)
    {
        var src = string.IsNullOrEmpty(body) || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(body);
        var hum = src != null ? src.GetComponent<Humanoid>() : null;
        if (hum == null) return null;
        foreach (var set in new[] { hum.m_defaultItems, hum.m_randomWeapon })
            if (set != null)
                foreach (var item in set)
                {
                    var att = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (att?.m_attack != null && !string.IsNullOrEmpty(att.m_attack.m_attackAnimation)) return att;
                }
        return null;
    }
}
