// Stand-in for the game Valheim (pieces and world objects): written from the plug-in's calls, not from the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// ------------------------------------------------------------------ pieces
public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int m_amountPerLevel = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true, m_clipEverything, m_groundPiece, m_groundOnly, m_notOnFloor, m_inCeilingOnly, m_notOnWood, m_notOnTiltingSurface;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    long m_creator;
    /// <summary>The player id that built it: kept in the object's ZDO when it has one.</summary>
    public long GetCreator()
    {
        var nv = GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(ZDOVars.s_creator) : m_creator;
    }
    public void SetCreator(long uid)
    {
        m_creator = uid;
        var nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

/// <summary>The pieces a tool (the hammer) can build.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece GetPiece(string prefabName) { foreach (var go in m_pieces) if (go != null && go.name == prefabName) return go.GetComponent<Piece>(); return null; }
}

/// <summary>Terrain shaping of a piece (hoe, pickaxe): its settings give the reach.</summary>
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared, m_square;
        public float m_levelRadius = 2f, m_raiseRadius = 2f, m_smoothRadius = 2f, m_paintRadius = 2f;
    }
    public Settings m_settings = new Settings();
}

/// <summary>Health of a built piece; breaks at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float GetHealth() => m_health;
    /// <summary>
    /// Damage here is the hit's plain total, with no damage modifiers and no loss of support, and
    /// health is kept only in this field, unlike the game's WearNTear, which applies its modifiers
    /// and keeps health in the object's ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit != null) ApplyDamage(hit.GetTotalDamage());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_health -= damage;
        if (m_health <= 0f) Destroy(gameObject);
        return true;
    }
}

/// <summary>Destructible world object (trees, rocks): loses health to hits and is removed at zero.</summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    /// <summary>
    /// Any hit counts here, with no minimum tool tier and no damage modifiers, and health lives
    /// only in this field, unlike the game's Destructible, where a tool of too low a tier leaves
    /// some trees and rocks untouched.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

// ------------------------------------------------------------------ ward
/// <summary>The dotted circle drawn around an area: m_nrOfSegments copies of m_prefab on a circle of m_radius.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f, m_speed = 0.1f, m_turns = 1f, m_start;
    public int m_nrOfSegments = 20;
    public bool m_sliceLines;
    public LayerMask m_mask;
    public GameObject m_prefab;
    readonly List<GameObject> m_segments = new List<GameObject>();
    void Update()
    {
        if (m_prefab == null) return;
        while (m_segments.Count < m_nrOfSegments) m_segments.Add(Instantiate(m_prefab, transform));
        while (m_segments.Count > m_nrOfSegments) { Destroy(m_segments[m_segments.Count - 1]); m_segments.RemoveAt(m_segments.Count - 1); }
        for (int i = 0; i < m_segments.Count; i++)
        {
            float a = (m_start + m_turns * i / (float)m_nrOfSegments) * Mathf.PI * 2f + Time.time * m_speed;
            m_segments[i].transform.position = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * m_radius;
            m_segments[i].SetActive(true);
        }
    }
}

/// <summary>The ward (guard_stone): while enabled, only its creator and the permitted players may build or open things in its radius.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Ward";
    public float m_radius = 32f;
    public CircleProjector m_areaMarker;
    public bool m_enabledByDefault = true;
    /// <summary>
    /// The enabled state and the permitted list live only in these fields, not in the ward's ZDO as
    /// in the game, so other peers never see them.
    /// </summary>
    bool m_enabled;
    readonly List<long> m_permitted = new List<long>();
    void Awake()
    {
        m_enabled = m_enabledByDefault;
        m_allAreas.Add(this);
        if (m_areaMarker != null) m_areaMarker.m_radius = m_radius;
    }
    void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabled;
    public void SetEnabled(bool on) { m_enabled = on; if (m_areaMarker != null) m_areaMarker.gameObject.SetActive(on); }
    Piece Piece => GetComponent<Piece>();
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID) || (Piece != null && Piece.GetCreator() == playerID);
    public void AddPermitted(long playerID) { if (!m_permitted.Contains(playerID)) m_permitted.Add(playerID); }
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    /// <summary>False when the point lies in an enabled ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here, whereas the game's check flashes the
        // ward that refuses access when flash is true.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var a in m_allAreas)
            if (a != null && a.IsEnabled() && a.IsInside(point, radius) && !a.IsPermitted(me)) return false;
        return true;
    }
    public string GetHoverText() => m_name + (m_enabled ? " (active)" : " (inactive)") + "\n[E] " + (m_enabled ? "Deactivate" : "Activate");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        if (Piece != null && Piece.GetCreator() != 0L && Piece.GetCreator() != p.GetPlayerID()) { AddPermitted(p.GetPlayerID()); return true; }
        SetEnabled(!m_enabled);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// ------------------------------------------------------------------ shields
public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>The one dome effect of the scene, found by the plug-in through this static.</summary>
    public static ShieldDomeImageEffect m_shieldDomeEffect;
    public string m_name = "Shield generator";
    public float m_radius = 10f;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Interaction does nothing here, while the game's generator takes fuel when a player interacts
    /// with it.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Draws the shield domes: keeps each generator's dome (centre, radius, fuel, hit flash); colours come from the gradient.</summary>
public class ShieldDomeImageEffect : MonoBehaviour
{
    public class Dome { public Vector3 m_pos; public float m_radius, m_fuel, m_lastHit; }
    public Gradient m_shieldColorGradient = new Gradient();
    public Texture2D m_gradientTex;
    public readonly Dictionary<ShieldGenerator, Dome> m_domes = new Dictionary<ShieldGenerator, Dome>();
    void Awake() { if (ShieldGenerator.m_shieldDomeEffect == null) ShieldGenerator.m_shieldDomeEffect = this; }
    void OnDestroy() { if (ShieldGenerator.m_shieldDomeEffect == this) ShieldGenerator.m_shieldDomeEffect = null; }
    void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float fuelFactor, float lastHitTime)
    {
        if (shield == null) return;
        m_domes[shield] = new Dome { m_pos = position, m_radius = radius, m_fuel = fuelFactor, m_lastHit = lastHitTime };
    }
    void RemoveShield(ShieldGenerator shield) { if (shield != null) m_domes.Remove(shield); }
}

// ------------------------------------------------------------------ containers and gathering
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    public string GetHoverText() => m_name + "\n[E] Open";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // No ward check here, so the stub opens a chest inside any ward, while the game refuses a
        // player whom the ward does not permit.
        if (hold || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Something to pick (berries, mushrooms): gives m_amount of m_itemPrefab, then regrows after m_respawnTimeMinutes.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes = 240f;
    bool m_picked;
    int m_enabled = 1;
    float m_pickedTime;
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime > m_respawnTimeMinutes * 60f) SetPicked(false);
    }
    void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        foreach (Transform c in transform) c.gameObject.SetActive(!picked);
    }
    string ItemName => m_overrideName.Length > 0 ? m_overrideName : (m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name);
    public string GetHoverText() => m_picked ? "" : ItemName + "\n[E] Pick";
    public string GetHoverName() => ItemName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_enabled == 0 || repeat || character == null) return false;
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        // The picked items go straight into the inventory here, and a full inventory refuses the
        // pick, whereas the game drops them into the world beside the pickable.
        if (drop != null)
        {
            var data = drop.m_itemData.Clone();
            data.m_stack = m_amount;
            data.m_dropPrefab = m_itemPrefab;
            if (!character.GetInventory().CanAddItem(data, -1)) return false;
            character.GetInventory().AddItem(data);
            if (character is Player p) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + data.m_shared.m_name, m_amount, data.GetIcon());
        }
        SetPicked(true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A crop: grows into m_grownPrefabs after m_growTime seconds.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    float m_planted;
    void Start() => m_planted = Time.time;
    void Update()
    {
        // Growth needs only elapsed local time here, with none of the biome, sky or free-space
        // checks the game's Plant makes before it grows.
        if (Time.time - m_planted < m_growTime || m_grownPrefabs.Length == 0) return;
        var grown = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        Destroy(gameObject);
    }
    public string GetHoverText() => m_name + "\n(growing)";
    public string GetHoverName() => m_name;
}

// ------------------------------------------------------------------ fire, cooking and crafting
/// <summary>A fire: burns fuel (kept in its ZDO) at one unit per m_secPerFuel; takes fuel items on E.</summary>
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    ZNetView m_nview;
    float m_fuel = -1f;
    void Awake() => m_nview = GetComponent<ZNetView>();
    bool Synced => m_nview != null && m_nview.IsValid();
    public float GetFuel() => Synced ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_startFuel) : (m_fuel < 0f ? m_startFuel : m_fuel);
    void SetFuel(float fuel) { if (Synced) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); else m_fuel = fuel; }
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    void Update() => UpdateFireplace();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateFireplace()
    {
        if (m_infiniteFuel || (Synced && !m_nview.IsOwner())) return;
        float fuel = GetFuel();
        if (fuel > 0f) SetFuel(Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }
    public string GetHoverText() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + ")\n[E] Add fuel";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || m_infiniteFuel) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f || user.GetInventory().CountItems(fuelName, -1, true) <= 0) return false;
        user.GetInventory().RemoveItem(fuelName, 1, -1, true);
        SetFuel(GetFuel() + 1f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A cooking station: raw items in slots cook over time (with fuel if it uses fuel); E takes the done ones, or puts a raw one in.</summary>
public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { NotDone, Done, Burnt }
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public class Slot { public string m_item = ""; public float m_time; }
    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public ItemDrop m_fuelItem;
    ZNetView m_nview;
    Slot[] m_state = new Slot[0];
    float m_fuel;
    void Awake() { m_nview = GetComponent<ZNetView>(); EnsureSlots(); }
    void EnsureSlots()
    {
        if (m_state.Length == m_slots.Length) return;
        m_state = new Slot[m_slots.Length];
        for (int i = 0; i < m_state.Length; i++) m_state[i] = new Slot();
    }
    bool Synced => m_nview != null && m_nview.IsValid();
    public float GetFuel() => Synced ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_fuel) : m_fuel;
    void SetFuel(float fuel) { if (Synced) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); else m_fuel = fuel; }
    ItemConversion From(string prefab) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == prefab) return c; return null; }
    ItemConversion To(string prefab) { foreach (var c in m_conversion) if (c.m_to != null && c.m_to.gameObject.name == prefab) return c; return null; }

    /// <summary>What is in a slot: the item's prefab name, how long it has cooked and whether it is done or burnt.</summary>
    void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool empty)
    {
        EnsureSlots();
        var s = slot >= 0 && slot < m_state.Length ? m_state[slot] : new Slot();
        itemName = s.m_item; cookedTime = s.m_time; empty = s.m_item.Length == 0;
        var raw = From(s.m_item);
        status = raw != null ? (s.m_time >= raw.m_cookTime ? Status.Done : Status.NotDone) : (!empty && To(s.m_item) != null ? Status.Done : (empty ? Status.NotDone : Status.Burnt));
    }
    void Update()
    {
        EnsureSlots();
        UpdateFuel(Time.deltaTime);
        if (m_useFuel && GetFuel() <= 0f) return;
        foreach (var s in m_state)
        {
            var c = From(s.m_item);
            if (c == null) continue;
            s.m_time += Time.deltaTime;
            // A done item stays done for ever here, while the game's station burns it into its
            // overcooked item when it is left too long.
            if (s.m_time >= c.m_cookTime && c.m_to != null) { s.m_item = c.m_to.gameObject.name; s.m_time = 0f; }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateFuel(float dt)
    {
        if (!m_useFuel || (Synced && !m_nview.IsOwner())) return;
        bool cooking = false;
        foreach (var s in m_state) if (From(s.m_item) != null) cooking = true;
        if (cooking) SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }
    public string GetHoverText() => m_name + "\n[E] Cook / take";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);
    /// <summary>Takes the first done item into the user's inventory; without one, puts the first raw item the user carries into a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnInteract(Humanoid user)
    {
        EnsureSlots();
        var inv = user.GetInventory();
        for (int i = 0; i < m_state.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status st, out bool empty);
            if (empty || st != Status.Done) continue;
            var drop = To(item)?.m_to;
            if (drop == null) continue;
            var data = drop.m_itemData.Clone(); data.m_stack = 1; data.m_dropPrefab = drop.gameObject;
            if (!inv.CanAddItem(data, -1)) return false;
            inv.AddItem(data);
            m_state[i] = new Slot();
            return true;
        }
        for (int i = 0; i < m_state.Length; i++)
        {
            if (m_state[i].m_item.Length > 0) continue;
            foreach (var c in m_conversion)
                if (c.m_from != null && inv.CountItems(c.m_from.m_itemData.m_shared.m_name, -1, true) > 0)
                {
                    inv.RemoveItem(c.m_from.m_itemData.m_shared.m_name, 1, -1, true);
                    m_state[i] = new Slot { m_item = c.m_from.gameObject.name };
                    return true;
                }
            break;
        }
        if (m_useFuel && m_fuelItem != null && GetFuel() < m_maxFuel && inv.CountItems(m_fuelItem.m_itemData.m_shared.m_name, -1, true) > 0)
        {
            inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1, -1, true);
            SetFuel(GetFuel() + 1f);
            return true;
        }
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A workbench, forge...: crafting near it opens the inventory's crafting panel; in use while someone works at it.</summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Workbench";
    public float m_rangeBuild = 20f;
    public int m_useAnimation = 1;
    public EffectList m_craftItemEffects = new EffectList();
    float m_useTimer = 10f;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_rangeBuild;
    public void PokeInUse() => m_useTimer = 0f;
    public bool IsInUse() => m_useTimer < 1f;
    void Update() => m_useTimer += Time.deltaTime;
    public string GetHoverText() => m_name + "\n[E] Use";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        PokeInUse();
        InventoryGui.instance.Show(null);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// ------------------------------------------------------------------ travel and rest
/// <summary>A portal: carries a player to the portal with the same tag.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<TeleportWorld> m_all = new List<TeleportWorld>();
    public string m_tag = "";
    public float m_exitDistance = 1f;
    void Awake() => m_all.Add(this);
    void OnDestroy() => m_all.Remove(this);
    public TeleportWorld Target() { foreach (var t in m_all) if (t != null && t != this && t.m_tag == m_tag) return t; return null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        var to = Target();
        if (player == null || to == null) return;
        player.transform.position = to.transform.position + to.transform.forward * m_exitDistance;
    }
    public string GetHoverText() => "Portal \"" + m_tag + "\"\n[E] Travel";
    public string GetHoverName() => "Portal";
    /// <summary>
    /// E travels here, whereas in the game E sets the portal's tag and a player travels by walking
    /// into the portal.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p) || Target() == null) return false;
        Teleport(p);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// No Interactable here, so the "[E] Sit" hover leads nowhere, while the game's chair seats the
/// player on interaction.
/// </summary>
public class Chair : MonoBehaviour, Hoverable
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    void Awake() { if (m_attachPoint == null) m_attachPoint = transform; }
    public string GetHoverText() => m_name + "\n[E] Sit";
    public string GetHoverName() => m_name;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    long m_owner;
    void Awake() { if (m_spawnPoint == null) m_spawnPoint = transform; }
    public long GetOwner() => m_owner;
    public string GetHoverText() => "Bed" + (m_owner == 0L ? "\n[E] Claim" : "");
    public string GetHoverName() => "Bed";
    /// <summary>
    /// An owned bed does nothing on interaction here, and its owner lives only in a field, whereas
    /// in the game the owner can sleep in it at night.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        if (m_owner == 0L) { m_owner = p.GetPlayerID(); p.Message(MessageHud.MessageType.Center, "$msg_spawnpointset"); }
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// ------------------------------------------------------------------ prefabs
/// <summary>Stand-in only: the piece prefabs the jobs and the plug-in's defaults name, made in code under an inactive holder
/// (hand them to ZNet.StartServer and to the hammer's PieceTable). `item` finds an item prefab by name for the build costs.</summary>
public static class WorldPrefabs
{
    static readonly List<GameObject> s_pieces = new List<GameObject>();
    public static List<GameObject> Pieces(System.Func<string, GameObject> item)
    {
        if (s_pieces.Count > 0 && s_pieces[0] != null) return s_pieces;
        s_pieces.Clear();   // a new world after Engine.Reset makes them again
        Piece Make(string name, string title, params (string item, int amount)[] cost)
        {
            var go = CharacterPrefabs.New(name);
            go.AddComponent<ZNetView>();
            go.layer = LayerMask.NameToLayer("piece");   // a solid body: found by physics queries (seats, fires, beds near an NPC)
            var box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0f, 0.4f, 0f); box.size = new Vector3(0.8f, 0.8f, 0.8f);
            var p = go.AddComponent<Piece>();
            p.m_name = title;
            p.m_icon = GameUi.Sprite("icon_" + name, Color.white);
            var reqs = new List<Piece.Requirement>();
            foreach (var c in cost) { var drop = item?.Invoke(c.item)?.GetComponent<ItemDrop>(); if (drop != null) reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = c.amount }); }
            p.m_resources = reqs.ToArray();
            go.AddComponent<WearNTear>();
            s_pieces.Add(go);
            return p;
        }
        var ward = Make("guard_stone", "$piece_guardstone", ("Wood", 5), ("Stone", 5));
        var area = ward.gameObject.AddComponent<PrivateArea>();
        var marker = new GameObject("AreaMarker");
        marker.transform.SetParent(ward.transform, false);
        area.m_areaMarker = marker.AddComponent<CircleProjector>();
        area.m_areaMarker.m_radius = area.m_radius;
        area.m_areaMarker.m_prefab = CharacterPrefabs.New("AreaMarkerSegment");
        var banner = Make("piece_banner01", "$piece_banner01", ("Wood", 2)); banner.m_comfortGroup = Piece.ComfortGroup.Banner;
        Models.Solid(banner.transform, "wood_mat", new Color(0.5f, 0.35f, 0.2f), new Vector3(0f, 1f, 0f), new Vector3(0.1f, 2f, 0.1f));
        Models.Cloth(banner.transform, new Color(0.6f, 0.1f, 0.1f), new Vector3(0f, 0.6f, 0.05f), 0.8f, 1.3f);
        var pole = Make("wood_pole", "$piece_woodpole", ("Wood", 1));
        Models.Solid(pole.transform, "wood_mat", new Color(0.5f, 0.35f, 0.2f), new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f));
        var poleBox = pole.GetComponent<BoxCollider>(); poleBox.center = new Vector3(0f, 1f, 0f); poleBox.size = new Vector3(0.2f, 2f, 0.2f);   // a floor rests on its top
        Models.Solid(Make("iron_grate", "$piece_irongrate", ("Wood", 2)).transform, "iron_mat", new Color(0.3f, 0.3f, 0.32f), new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.1f));
        Make("piece_workbench", "$piece_workbench", ("Wood", 10)).gameObject.AddComponent<CraftingStation>();
        var fire = Make("fire_pit", "$piece_firepit", ("Stone", 5), ("Wood", 2));
        fire.m_comfortGroup = Piece.ComfortGroup.Fire;
        fire.gameObject.AddComponent<Fireplace>().m_fuelItem = item?.Invoke("Wood")?.GetComponent<ItemDrop>();
        Make("piece_chest_wood", "$piece_chestwood", ("Wood", 10)).gameObject.AddComponent<Container>();
        Make("piece_chair", "$piece_chair", ("Wood", 2)).gameObject.AddComponent<Chair>();
        Make("bed", "$piece_bed", ("Wood", 8)).gameObject.AddComponent<Bed>();
        var tub = Make("piece_bathtub", "$piece_bathtub", ("Wood", 10));   // a seat in a tub (NPCs bathe in it)
        tub.GetComponent<BoxCollider>().size = new Vector3(2f, 0.8f, 1.4f);
        tub.gameObject.AddComponent<Chair>().m_name = "$piece_bathtub";
        var floor = Make("wood_floor", "$piece_woodfloor", ("Wood", 2)).GetComponent<BoxCollider>();   // 2x2 m
        floor.center = new Vector3(0f, 0.1f, 0f); floor.size = new Vector3(2f, 0.2f, 2f);
        var ladder = Make("wood_ladder", "$piece_woodladder", ("Wood", 4)).gameObject;   // NPCs climb it between floors
        for (int i = 0; i < 8; i++)   // its rungs, 0.3 m apart, rising away from the builder
        {
            var rung = i == 0 ? ladder.GetComponent<BoxCollider>() : ladder.AddComponent<BoxCollider>();
            rung.center = new Vector3(0f, 0.3f * (i + 1), 0.1f * i); rung.size = new Vector3(0.6f, 0.08f, 0.1f);
        }
        var dummy = Make("piece_TrainingDummy", "$piece_trainingdummy", ("Wood", 4)).gameObject;   // guards train here
        var target = new GameObject("dummy"); target.transform.SetParent(dummy.transform, false);
        var body = target.AddComponent<Character>(); body.m_faction = Character.Faction.TrainingDummy; body.m_health = 100000f; body.m_name = "$piece_trainingdummy";
        Make("piece_ArcheryTarget", "$piece_archerytarget", ("Wood", 4));
        FarmPrefabs.Pieces(Make, item);
        GuardPrefabs.Pieces(Make);
        return s_pieces;
    }
}
