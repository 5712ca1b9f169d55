// Stand-in for the game Valheim (characters, items and inventory): written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Boss, Dverger, PlayerSpawned, TrainingDummy }
    static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;          // base max health of the prefab
    public HitData m_lastHit;
    protected int m_level = 1;
    protected bool m_tamed, m_dead;
    protected float m_maxHealth, m_hp = -1f;
    protected BaseAI m_baseAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_baseAI = GetComponent<BaseAI>();
        var z = Zdo;
        if (z != null) { m_level = z.GetInt("level", m_level); m_tamed = z.GetBool("tamed", m_tamed); if (z.GetFloat("health", -1f) >= 0f) m_hp = z.GetFloat("health", 0f); }
        SetupMaxHealth();
        if (m_hp < 0f) SetHealth(m_maxHealth);
    }
    public virtual void OnDestroy() => s_characters.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupMaxHealth() => SetMaxHealth(m_health * m_level);
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_hp > health) SetHealth(health); }
    public float GetMaxHealth() => m_maxHealth;
    protected ZNetView m_nview;
    protected ZDO Zdo { get { if (m_nview == null) m_nview = GetComponent<ZNetView>(); return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; } }
    /// Health lives in the ZDO when the character is networked (so every peer sees it), else here.
    public float GetHealth() { var z = Zdo; return z != null ? z.GetFloat("health", m_hp) : m_hp; }
    public void SetHealth(float health) { m_hp = Mathf.Clamp(health, 0f, m_maxHealth); var z = Zdo; if (z != null && z.IsOwner()) z.Set("health", m_hp); }
    public int GetLevel() => m_level;
    public void SetLevel(int level) { if (level < 1) return; bool full = GetHealth() >= m_maxHealth; m_level = level; var z = Zdo; if (z != null && z.IsOwner()) z.Set("level", level); SetupMaxHealth(); if (full) SetHealth(m_maxHealth); }
    public bool IsTamed() { var z = Zdo; return z != null ? z.GetBool("tamed", m_tamed) : m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; var z = Zdo; if (z != null && z.IsOwner()) z.Set("tamed", tamed); }
    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (transform.localScale.y * 1f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (transform.localScale.y * 1.7f);
    public float GetRadius() => 0.5f * transform.localScale.x;

    /// A hit lands on the character: applied here when this process owns it, else sent to its owner (Pvp.cs).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        var z = Zdo;
        if (z != null && z.HasOwner() && !z.IsOwner() && ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(z.GetOwner(), "RPC_Damage", z.m_uid, hit.Pack()); return; }
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_dead) return;
        // Between two players a hit lands only when both have PvP on.
        if (this is Player me && hit.GetAttacker() is Player a && a != me && !(me.IsPVPEnabled() && a.IsPVPEnabled())) return;
        m_lastHit = hit;
        // The hit's whole total comes off the health as it is. No resistances, armour or blocking
        // are applied here, whereas the game applies them before taking health.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) { m_dead = true; OnDeath(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.DropAll(transform.position);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true) {}
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_hiddenRightItem, m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;

    public override void Awake() { base.Awake(); m_visEquipment = GetComponent<VisEquipment>(); }
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Torch:
                Unequip(ref m_rightItem); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(ref m_rightItem); Unequip(ref m_leftItem); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow:
                Unequip(ref m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Unequip(ref m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Unequip(ref m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: Unequip(ref m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Unequip(ref m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Unequip(ref m_utilityItem); m_utilityItem = item; break;
            // Ammo, trinkets and every other type not listed give false here and change nothing.
            // The game also equips ammo, into a slot of its own.
            default: return false;
        }
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }
    static void Unequip(ref ItemDrop.ItemData slot) { if (slot != null) slot.m_equipped = false; slot = null; }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null; if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null; if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null; if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// Shows what the humanoid wears on its VisEquipment.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(Hash(m_rightItem)); visEq.SetLeftItem(Hash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetRightBackItem(Hash(m_hiddenRightItem)); visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), 0);
        visEq.SetChestItem(Hash(m_chestItem)); visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem)); visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
    }
    static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// Picks an item lying in the world into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_dead) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.m_dropPrefabOf;
        if (!m_inventory.AddItem(item)) return false;
        // Destroy removes only this process's copy of the drop. In the game a picked-up drop is
        // destroyed through its ZNetView, so other peers lose it too.
        Destroy(go);
        return true;
    }

    /// Drops an amount of an inventory item on the ground in front of the humanoid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || inventory == null || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        amount = Mathf.Min(amount, item.m_stack);
        var copy = item.Clone(); copy.m_stack = amount;
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(copy, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, PrivateZone }
    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxStamina = 100f;
    protected float m_stamina = 100f;
    protected long m_playerID;
    protected string m_playerName = "";
    protected bool m_pvp;
    protected Skills m_skills;
    protected readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    protected internal GameObject m_placementGhost;
    protected PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    protected Piece m_selectedPiece;

    public override void Awake()
    {
        // A player's max health here is 25 times the level, with nothing from food. In the game a
        // player's max health is a base of 25 plus what eaten food gives.
        m_faction = Faction.Players; m_health = 25f;
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? ""; }
    /// Another process's player is known by its ZDO.
    public long GetPlayerID() { var z = Zdo; return m_playerID == 0L && z != null ? z.GetLong(ZDOVars.s_playerID) : m_playerID; }
    public string GetPlayerName() { var z = Zdo; return m_playerName.Length == 0 && z != null ? z.GetString(ZDOVars.s_playerName) : m_playerName; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() => GetPlayerName();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, localize ? Localization.instance.Localize(msg) : msg, amount, icon);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina > amount || (amount == 0f && m_stamina > 0f);
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public void AddStamina(float amount) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + amount);

    /// The PvP flag is in the ZDO too, so other processes see it.
    public bool IsPVPEnabled() { var z = Zdo; return z != null && !z.IsOwner() ? z.GetBool("pvp") : m_pvp; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled) { m_pvp = enabled; var z = Zdo; if (z != null && z.IsOwner()) z.Set("pvp", enabled); }
    /// The player's choice to share the position on the others' maps (off by default), in the ZDO like the PvP flag.
    internal bool IsPositionPublic() { var z = Zdo; return z != null && z.GetBool("publicPos"); }

    public Skills GetSkills() => m_skills;
    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);

    protected bool m_attached;
    protected Transform m_attachPoint;
    public bool IsAttached() => m_attached;
    public void AttachStart(Transform attachPoint) { m_attached = true; m_attachPoint = attachPoint; if (attachPoint != null) transform.position = attachPoint.position; }
    public void AttachStop() { m_attached = false; m_attachPoint = null; }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_dead) return false;
        // Moves the player at once and ignores distantTeleport. The game's teleport first fades
        // out and waits for the target area to load.
        transform.position = pos; transform.rotation = rot;
        return true;
    }

    /// Whether the player takes game input now (not while dead).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool TakeInput() => !m_dead;

    // --- building with a hammer ---
    public Piece GetSelectedPiece() => m_selectedPiece;
    public void SetSelectedPiece(Piece piece) { m_selectedPiece = piece; SetupPlacementGhost(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown || m_debugMode) return true;
        foreach (var req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have == 0 : have < req.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        if (m_selectedPiece == null) return;
        // The ghost only shows the piece: no ZDO of its own, and nothing but the piece and its looks runs.
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(m_selectedPiece.gameObject, transform.position + transform.forward * 2f, transform.rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = m_selectedPiece.gameObject.name;
        foreach (var mb in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(mb is Piece) && !(mb is VisEquipment)) DestroyImmediate(mb);
        foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        var at = transform.position + transform.forward * 2f;
        // on the piece there, if any (the placement ray lands on its top)
        if (Physics.Raycast(at + Vector3.up * 50f, Vector3.down, out var top, 60f, LayerMask.GetMask("piece"))) at.y = Mathf.Max(at.y, top.point.y);
        m_placementGhost.transform.position = at;
        m_placementGhost.transform.rotation = transform.rotation;
        // Placement here is judged by resources alone, so the status is only ever Valid or
        // Invalid. The game also marks the spot invalid in another player's warded area, or where
        // there is no ground or support.
        m_placementStatus = HaveRequirements(m_selectedPiece, RequirementMode.CanBuild) ? PlacementStatus.Valid : PlacementStatus.Invalid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }
    protected bool m_placementGhostValid;
    protected void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// One frame of building: keeps the ghost in front and places the piece when asked to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdatePlacement(bool takeInput, float dt)
    {
        if (m_selectedPiece == null) return;
        UpdatePlacementGhost(false);
        if (!takeInput || !m_placeRequested) return;
        m_placeRequested = false;
        if (!HaveStamina()) return;
        if (PlacePiece(m_selectedPiece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true))
        {
            UseStamina(5f);
            if (m_rightItem != null && m_rightItem.m_shared.m_useDurability) m_rightItem.m_durability -= 1f;
        }
    }
    protected bool m_placeRequested;
    /// The host's `place PIECE`: selects the piece and places it on the next frame of building.
    public void RequestPlace(Piece piece) { if (piece != m_selectedPiece) SetSelectedPiece(piece); m_placeRequested = true; UpdatePlacement(TakeInput(), 0f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // the try: refused where the ghost is not valid (no resources, a private zone)
        if (piece == null || m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        var go = Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name;
        go.GetComponent<Piece>()?.SetCreator(m_playerID);
        if (!m_debugMode)
            foreach (var req in piece.m_resources ?? new Piece.Requirement[0])
                if (req?.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        return true;
    }

    /// The host's `remove`: the hammer's remove (middle click) on what is in front.
    public bool RequestRemove() => RemovePiece();
    /// Removes the nearest piece in front of the player (within 5 m) unless it can't be removed; through its ZDO, so every process and the save lose it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool RemovePiece()
    {
        Vector3 at = transform.position + transform.forward * 2f;
        Piece best = null; float bestD = 25f;
        foreach (var p in FindObjectsOfType<Piece>())
        {
            if (p == null || p.gameObject == m_placementGhost) continue;
            float d = (p.transform.position - at).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        if (best == null || !best.m_canBeRemoved) return false;
        best.GetComponent<ZNetView>()?.ClaimOwnership();
        // Nothing is given back here. The game drops the removed piece's building materials on the
        // ground.
        ZNetScene.instance.Destroy(best.gameObject);
        return true;
    }

    // --- death ---
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CreateTombStone();
        m_skills?.OnDeath();
        if (this == m_localPlayer) Game.instance?.RequestRespawn(10f);
    }

    /// The carried items go into a tombstone where the player fell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAll();
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        var tomb = go.AddComponent<TombStone>();
        tomb.Setup(m_playerName, m_playerID, m_inventory);
        m_inventory.RemoveAll();
    }
    public void UnequipAll()
    {
        foreach (var it in m_inventory.GetAllItems()) if (it.m_equipped) UnequipItem(it);
    }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    /// The prefab this drop is a copy of (by name, through ObjectDB).
    internal GameObject m_dropPrefabOf => (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null) ?? m_itemData.m_dropPrefab;

    /// Puts an item on the ground as a copy of its prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        go.name = item.m_dropPrefab.name;
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character != null && character.Pickup(gameObject);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemData item) => false;
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] $inventory_pickup";
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    public class ItemData
    {
        public enum ItemType { None, Material, Customization, Trinket, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Fish }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public bool m_equipped, m_cheated, m_pickedUp;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Fish && m_shared.m_itemType != ItemType.AmmoNonEquipable;

        /// The item's tooltip text: name, description, stack, quality and durability.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool isTrinket = false)
        {
            if (item == null) return "";
            var s = item.m_shared.m_name + "\n" + item.m_shared.m_description;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) s += "\n" + stack + "/" + item.m_shared.m_maxStackSize;
            if (item.m_shared.m_maxQuality > 1) s += "\nQuality " + qualityLevel;
            if (item.m_shared.m_useDurability) s += "\nDurability " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability());
            if (!string.IsNullOrEmpty(item.m_crafterName)) s += "\n" + item.m_crafterName;
            return s;
        }

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_toolTier;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_food, m_foodStamina, m_foodEitr, m_attackForce;
            public bool m_teleportable = true, m_useDurability;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    string m_name;
    int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    void Changed() => m_onChanged?.Invoke();

    /// How many of this item (name and quality) still fit: free room on its stacks plus empty slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1) foreach (var it in m_inventory) if (Same(it, item)) room += Mathf.Max(0, max - it.m_stack);
        return room;
    }
    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1) { var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null; return d != null && CanAddItem(d.m_itemData, stack); }

    /// Adds the whole item: first onto unfilled stacks of the same item, then into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
            foreach (var it in m_inventory)
            {
                if (left <= 0) break;
                if (!Same(it, item) || it.m_stack >= max) continue;
                int n = Mathf.Min(max - it.m_stack, left); it.m_stack += n; left -= n;
            }
        bool first = true;
        while (left > 0)
        {
            var part = first ? item : item.Clone(); first = false;
            part.m_stack = Mathf.Min(max, left); left -= part.m_stack;
            part.m_gridPos = FreeSlot();
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == null) { var c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y); m_inventory.Add(c); Changed(); return true; }
        if (!Same(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
        at.m_stack += amount; Changed(); return true;
    }
    /// Makes a new item from a prefab name (through ObjectDB) and adds it.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality; item.m_variant = variant; item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID; item.m_crafterName = crafterName ?? ""; item.m_pickedUp = pickedUp; item.m_worldLevel = worldLevel;
        return AddItem(item) ? item : null;
    }
    Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); if (r) Changed(); return r; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// Takes an amount of the named item across its stacks (smallest stacks first).
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, it.m_stack); it.m_stack -= n; amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool IsTeleportable(bool teleportAll = false) => teleportAll || m_inventory.All(i => i.m_shared.m_teleportable);
    /// Writes the items as the game saves an inventory: prefab name, stack, durability, slot, equipped, quality,
    /// variant, crafter, custom data, world level, picked up.
    public void Save(ZPackage pkg)
    {
        pkg.Write(106); pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : ""); pkg.Write(it.m_stack); pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos); pkg.Write(it.m_equipped); pkg.Write(it.m_quality); pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID); pkg.Write(it.m_crafterName ?? "");
            var cd = it.m_customData ?? new Dictionary<string, string>();
            pkg.Write(cd.Count); foreach (var kv in cd) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(it.m_worldLevel); pkg.Write(it.m_pickedUp);
        }
    }
    /// Reads what Save wrote; items whose prefab ObjectDB does not know are skipped.
    public void Load(ZPackage pkg)
    {
        // The version number is read but not used, so only this layout can be read. The game's
        // loader picks older layouts by that number.
        int version = pkg.ReadInt(), n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var cd = new Dictionary<string, string>(); int c = pkg.ReadInt();
            for (int k = 0; k < c; k++) { string key = pkg.ReadString(); cd[key] = pkg.ReadString(); }
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = cd; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
    public void MoveAll(Inventory from) { foreach (var it in from.GetAllItems().ToList()) if (AddItem(it.Clone())) from.RemoveItem(it); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; UpdateItemHashes(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }
    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item?.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class VisEquipment : MonoBehaviour
{
    /// A view to use instead of the object's own (the plug-in gives NPC visuals an offline one).
    public ZNetView m_nViewOverride;
    protected ZNetView m_nview;
    protected Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    protected int m_modelIndex;
    public Transform m_rightHand;
    public SkinnedMeshRenderer m_bodyModel;
    // What is wanted (item hashes), then what is shown (m_current*).
    protected int m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_hairItem, m_beardItem, m_rightBackItem, m_leftBackItem;
    protected int m_leftItemVariant, m_shoulderItemVariant, m_leftBackItemVariant;
    protected int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentRightBackItemHash, m_currentLeftBackItemHash, m_currentHairItemHash, m_currentBeardItemHash;
    protected GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance, m_rightBackItemInstance, m_leftBackItemInstance, m_hairItemInstance, m_beardItemInstance;
    protected List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances;

    public void Awake() => m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
    ZDO Zdo { get { var v = m_nViewOverride != null ? m_nViewOverride : (m_nview != null ? m_nview : m_nview = GetComponent<ZNetView>()); return v != null && v.IsValid() ? v.GetZDO() : null; } }
    void Put(int key, int value) { var z = Zdo; if (z != null && z.IsOwner()) z.Set(key, value); }
    void Put(int key, Vector3 value) { var z = Zdo; if (z != null && z.IsOwner()) z.Set(key, value); }

    public void SetModel(int index) { m_modelIndex = index; Put(ZDOVars.s_modelIndex, index); }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; Put(ZDOVars.s_skinColor, color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; Put(ZDOVars.s_hairColor, color); }
    public void SetRightItem(int hash, int quality = 1) { m_rightItem = hash; Put(ZDOVars.s_rightItem, hash); }
    public void SetLeftItem(int hash, int variant, int quality = 1) { m_leftItem = hash; m_leftItemVariant = variant; Put(ZDOVars.s_leftItem, hash); Put(ZDOVars.s_leftItemVariant, variant); }
    /// <summary>
    /// The back items are kept only on this object and never written to the ZDO, so other peers
    /// don't see them. The game stores them in the ZDO like the hand items.
    /// </summary>
    public void SetRightBackItem(int hash, int quality = 1) { m_rightBackItem = hash; }
    public void SetLeftBackItem(int hash, int variant, int quality = 1) { m_leftBackItem = hash; m_leftBackItemVariant = variant; }
    public void SetChestItem(int hash) { m_chestItem = hash; Put(ZDOVars.s_chestItem, hash); }
    public void SetLegItem(int hash) { m_legItem = hash; Put(ZDOVars.s_legItem, hash); }
    public void SetHelmetItem(int hash) { m_helmetItem = hash; Put(ZDOVars.s_helmetItem, hash); }
    public void SetShoulderItem(int hash, int variant, int quality = 1) { m_shoulderItem = hash; m_shoulderItemVariant = variant; Put(ZDOVars.s_shoulderItem, hash); Put(ZDOVars.s_shoulderItemVariant, variant); }
    public void SetUtilityItem(int hash) { m_utilityItem = hash; Put(ZDOVars.s_utilityItem, hash); }
    public void SetHairItem(int hash) { m_hairItem = hash; Put(ZDOVars.s_hairItem, hash); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Put(ZDOVars.s_beardItem, hash); }

    public void LateUpdate() => UpdateEquipmentVisuals();

    /// Shows what is wanted: from the ZDO when the object is networked (so every peer shows the same), else from the setters.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentVisuals()
    {
        var z = Zdo;
        if (z != null)
        {
            m_modelIndex = z.GetInt(ZDOVars.s_modelIndex, m_modelIndex);
            m_skinColor = z.GetVec3(ZDOVars.s_skinColor, m_skinColor); m_hairColor = z.GetVec3(ZDOVars.s_hairColor, m_hairColor);
            m_rightItem = z.GetInt(ZDOVars.s_rightItem, m_rightItem); m_leftItem = z.GetInt(ZDOVars.s_leftItem, m_leftItem);
            m_leftItemVariant = z.GetInt(ZDOVars.s_leftItemVariant, m_leftItemVariant);
            m_chestItem = z.GetInt(ZDOVars.s_chestItem, m_chestItem); m_legItem = z.GetInt(ZDOVars.s_legItem, m_legItem);
            m_helmetItem = z.GetInt(ZDOVars.s_helmetItem, m_helmetItem); m_utilityItem = z.GetInt(ZDOVars.s_utilityItem, m_utilityItem);
            m_shoulderItem = z.GetInt(ZDOVars.s_shoulderItem, m_shoulderItem); m_shoulderItemVariant = z.GetInt(ZDOVars.s_shoulderItemVariant, m_shoulderItemVariant);
            m_hairItem = z.GetInt(ZDOVars.s_hairItem, m_hairItem); m_beardItem = z.GetInt(ZDOVars.s_beardItem, m_beardItem);
        }
        SetRightHandEquipped(m_rightItem); SetLeftHandEquipped(m_leftItem, m_leftItemVariant);
        SetChestEquipped(m_chestItem); SetLegEquipped(m_legItem); SetHelmetEquipped(m_helmetItem);
        SetShoulderEquipped(m_shoulderItem, m_shoulderItemVariant); SetUtilityEquipped(m_utilityItem);
        SetBackEquipped(m_leftBackItem, m_rightBackItem);
        if (m_currentHairItemHash != m_hairItem) { m_currentHairItemHash = m_hairItem; Swap(ref m_hairItemInstance, m_hairItem); }
        if (m_currentBeardItemHash != m_beardItem) { m_currentBeardItemHash = m_beardItem; Swap(ref m_beardItemInstance, m_beardItem); }
    }
    /// A shown item is a copy of the item's prefab under this object (inactive: only its data counts).
    GameObject Attach(int hash)
    {
        var p = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (p == null) return null;
        bool was = p.activeSelf; p.SetActive(false);
        GameObject go; try { go = Instantiate(p, transform); } finally { p.SetActive(was); }
        go.name = p.name;
        return go;
    }
    void Swap(ref GameObject inst, int hash) { if (inst != null) Destroy(inst); inst = Attach(hash); }
    void Swap(ref List<GameObject> inst, int hash) { if (inst != null) foreach (var g in inst) Destroy(g); var go = Attach(hash); inst = go != null ? new List<GameObject> { go } : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetRightHandEquipped(int hash) { if (m_currentRightItemHash == hash) return false; m_currentRightItemHash = hash; Swap(ref m_rightItemInstance, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetLeftHandEquipped(int hash, int variant) { if (m_currentLeftItemHash == hash) return false; m_currentLeftItemHash = hash; Swap(ref m_leftItemInstance, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetChestEquipped(int hash) { if (m_currentChestItemHash == hash) return false; m_currentChestItemHash = hash; Swap(ref m_chestItemInstances, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetLegEquipped(int hash) { if (m_currentLegItemHash == hash) return false; m_currentLegItemHash = hash; Swap(ref m_legItemInstances, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetHelmetEquipped(int hash) { if (m_currentHelmetItemHash == hash) return false; m_currentHelmetItemHash = hash; Swap(ref m_helmetItemInstance, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetShoulderEquipped(int hash, int variant) { if (m_currentShoulderItemHash == hash) return false; m_currentShoulderItemHash = hash; Swap(ref m_shoulderItemInstances, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetUtilityEquipped(int hash) { if (m_currentUtilityItemHash == hash) return false; m_currentUtilityItemHash = hash; Swap(ref m_utilityItemInstances, hash); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool SetBackEquipped(int leftItem, int rightItem)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem) return false;
        m_currentLeftBackItemHash = leftItem; m_currentRightBackItemHash = rightItem;
        Swap(ref m_leftBackItemInstance, leftItem); Swap(ref m_rightBackItemInstance, rightItem);
        return true;
    }
}

public partial class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m; m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f, m_attackStamina = 10f;
    public bool m_loopingAttack;
    public GameObject m_attackProjectile, m_spawnOnTrigger;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    public void Setup(Humanoid character, ItemDrop.ItemData weapon) { m_character = character; m_weapon = weapon; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected float GetAttackStamina() => m_attackStamina;

    /// What a hit on the ground makes (a pickaxe's terrain op); the host's `dig` hits the ground at a point.
    public GameObject m_spawnOnHitTerrain;
    public void HitTerrain(Vector3 at) => SpawnOnHitTerrain(at, m_spawnOnHitTerrain, m_character, 0f, m_weapon, null, false);
    /// A terrain hit: makes what the weapon spawns on the ground (a hoe's or pickaxe's terrain op).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        if (prefab == null) return;
        // The hitter, noise, weapon, ammo and randomRotation are ignored, and the spawn is never
        // rotated. In the game, randomRotation gives the spawned object a random turn about the
        // vertical axis.
        Instantiate(prefab, hitPoint);
    }
    static void Instantiate(GameObject prefab, Vector3 at) => UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim, Fishing, Cooking, Ride }
    [Serializable] public class SkillDef { public SkillType m_skill; public Sprite m_icon; public string m_description = ""; public float m_increseStep = 1f; }
    public List<SkillDef> m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>().Where(t => t != SkillType.None).Select(t => new SkillDef { m_skill = t }).ToList();
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float m_DeathLowerFactor = 0.05f;

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out var l) ? l : 0f;
    /// <summary>
    /// The value is added straight to the level, capped at 100. In the game it feeds an
    /// accumulator, and the level rises by steps as that fills.
    /// </summary>
    public void RaiseSkill(SkillType skill, float value = 1f) { if (skill != SkillType.None) m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + value); }
    /// The console's raiseskill: by name, levels added (clamped to 0..100).
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (!Enum.TryParse(name, true, out SkillType t) || t == SkillType.None) return;
        m_levels[t] = Mathf.Clamp(GetSkillLevel(t) + value, 0f, 100f);
        if (showMessage) GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "Skill increased " + t + ": " + (int)m_levels[t]);
    }
    /// Death costs a share of every skill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { foreach (var k in m_levels.Keys.ToList()) m_levels[k] -= m_levels[k] * m_DeathLowerFactor; }
    internal void CopyFrom(Skills o) { foreach (var kv in o.m_levels) m_levels[kv.Key] = kv.Value; }
}

public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// Makes a copy of every enabled effect prefab at the spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentOverride = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            // Every effect made here is scaled, and the variant argument is ignored. The game
            // scales only the effects marked to take the scale, and picks effects by variant.
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public float m_tamingTime = 1800f;
    Character m_character;
    public void Awake() => m_character = GetComponent<Character>();
    public bool IsTamed() => m_character != null && m_character.IsTamed();
    /// Makes the creature tame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
    }
    /// The host's `tame NAME` (the game tames by feeding over time).
    public void TameNow() => Tame();
    /// Petting a tamed creature.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid user, bool hold, bool alt) => !hold && IsTamed();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => GetHoverName() + (IsTamed() ? " ($hud_tame)" : "");
    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
}

public class Fish : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_itemDrop;
}

public class FishingFloat : MonoBehaviour
{
    Character m_owner;
    public void Setup(Character owner) => m_owner = owner;
    public Character GetOwner() => m_owner;
    /// The fish on the hook goes into the owner's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Catch(Fish fish, Character owner)
    {
        if (fish == null || !(owner is Humanoid h)) return;
        var drop = fish.GetComponent<ItemDrop>();
        if (drop != null) { var item = drop.m_itemData.Clone(); item.m_dropPrefab = drop.m_dropPrefabOf; h.GetInventory().AddItem(item); }
        Destroy(fish.gameObject);
    }
    /// The host's `fish ITEM`.
    public void CatchNow(Fish fish) => Catch(fish, m_owner);
}

public class BaseAI : MonoBehaviour
{
    protected Character m_targetCreature;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTargetCreature(Character target) => m_targetCreature = target;
}
public class MonsterAI : BaseAI {}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
}
public class Aoe : MonoBehaviour { public HitData.DamageTypes m_damage; public float m_radius = 4f; }
public class TimedDestruction : MonoBehaviour { public float m_timeout = 1f; }

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    /// The drops fall on the ground where the creature died.
    public void DropAll(Vector3 at)
    {
        foreach (var d in m_drops)
        {
            var item = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
            if (item == null || UnityEngine.Random.value > d.m_chance) continue;
            var data = item.m_itemData.Clone(); data.m_dropPrefab = d.m_prefab;
            ItemDrop.DropItem(data, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1), at + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public class Procreation : MonoBehaviour { public GameObject m_offspring; }
public class Growup : MonoBehaviour
{
    [Serializable] public class GrowupEntry { public GameObject m_prefab; public int m_weight = 1; }
    public GameObject m_grownPrefab;
    public List<GrowupEntry> m_altGrownPrefabs = new List<GrowupEntry>();
}
public class EggGrow : MonoBehaviour { public GameObject m_grownPrefab; }
public class SpawnAbility : MonoBehaviour { public GameObject[] m_spawnPrefab = new GameObject[0]; }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }
public class SpawnArea : MonoBehaviour
{
    [Serializable] public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "";
    public long m_ownerID;
    public Inventory m_inventory = new Inventory("Grave", null, 8, 4);
    public void Setup(string ownerName, long ownerID, Inventory from)
    {
        m_text = ownerName; m_ownerID = ownerID;
        foreach (var it in from.GetAllItems()) m_inventory.AddItem(it.Clone());
    }
    public string GetHoverName() => m_text;
    public string GetHoverText() => m_text + "\n[E] $piece_tombstone_open";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// Taking the items back into the player's inventory.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        character.GetInventory().MoveAll(m_inventory);
        if (m_inventory.NrOfItems() == 0) Destroy(gameObject);
        return true;
    }
}
