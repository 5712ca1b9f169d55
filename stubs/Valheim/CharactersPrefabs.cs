// Stand-in for the game Valheim (the item, creature and player prefabs the jobs and the plug-in's defaults name,
// made in code; and the setup of ObjectDB and the local player): written from the plug-in's calls, not from the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Stand-in only: the prefabs live under an inactive holder, so they never run; copies of them do.
public static class CharacterPrefabs
{
    static GameObject s_holder;
    static readonly List<GameObject> s_items = new List<GameObject>(), s_creatures = new List<GameObject>();
    static GameObject s_player;

    static GameObject Holder()
    {
        if (s_holder != null) return s_holder;
        s_holder = new GameObject("_CharacterPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        return s_holder;
    }
    /// A new prefab object under the inactive holder (the other prefab makers of the stand-in use it too).
    internal static GameObject New(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder().transform, false);
        return go;
    }
    static Sprite Icon(string name)
    {
        var tex = new Texture2D(4, 4) { name = "icon_" + name };
        var s = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        s.name = "icon_" + name;
        return s;
    }

    public static GameObject GetItem(string name) => Items().Find(g => g.name == name);

    /// The item prefabs (ItemDrop + ZNetView); their names get a text in Localization.
    public static List<GameObject> Items()
    {
        if (s_items.Count > 0 && s_items[0] != null) return s_items;
        s_items.Clear();   // a new world after Engine.Reset makes them again
        ItemDrop.ItemData.SharedData Item(string name, string text, ItemDrop.ItemData.ItemType type, int stack = 1, int value = 0)
        {
            var go = New(name);
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            var key = "item_" + name.ToLowerInvariant();
            Localization.instance.AddWord(key, text);
            var sh = drop.m_itemData.m_shared;
            sh.m_name = "$" + key; sh.m_description = text; sh.m_itemType = type; sh.m_maxStackSize = stack; sh.m_value = value;
            sh.m_icons = new[] { Icon(name) };
            // Only materials and trophies get a model child here, with an empty mesh that has only
            // bounds; the game's item prefabs all carry a real visual model.
            if (type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Trophy)   // their looks on the ground
            { var m = Child(go, "model"); m.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * 0.4f) }; m.AddComponent<MeshRenderer>(); }
            s_items.Add(go);
            return sh;
        }
        const ItemDrop.ItemData.ItemType M = ItemDrop.ItemData.ItemType.Material;
        Item("Coins", "Coins", M, 999, 1).m_teleportable = true;
        Item("Wood", "Wood", M, 50);
        Item("Stone", "Stone", M, 50);
        Item("Iron", "Iron", M, 30).m_teleportable = false;
        Item("Amber", "Amber", M, 20, 5);
        Item("Ruby", "Ruby", M, 20, 20);
        var hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool);
        hammer.m_useDurability = true; hammer.m_skillType = Skills.SkillType.Clubs;
        hammer.m_buildPieces = GetItem("Hammer").AddComponent<PieceTable>();
        foreach (var (tool, text) in new[] { ("Hoe", "Hoe"), ("Cultivator", "Cultivator"), ("Scythe", "Scythe") })
            Item(tool, text, ItemDrop.ItemData.ItemType.Tool).m_useDurability = true;
        var axe = Item("AxeFlint", "Flint axe", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        axe.m_useDurability = true; axe.m_maxQuality = 4; axe.m_skillType = Skills.SkillType.Axes; axe.m_damages.m_slash = 20f; axe.m_damages.m_chop = 25f; axe.m_toolTier = 1; axe.m_attackForce = 20f;
        axe.m_attack.m_attackAnimation = "swing_axe"; axe.m_attack.m_attackChainLevels = 3; axe.m_attack.m_attackRange = 1.8f;
        var unarmed = Item("PlayerUnarmed", "Unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        unarmed.m_skillType = Skills.SkillType.Unarmed; unarmed.m_damages.m_blunt = 5f; unarmed.m_attack.m_attackAnimation = "punch"; unarmed.m_attack.m_attackChainLevels = 2;
        var arrow = Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
        arrow.m_damages.m_pierce = 22f;
        New("attach").transform.SetParent(GetItem("ArrowWood").transform, false);   // the arrow's looks
        var bow = Item("Bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow);
        bow.m_skillType = Skills.SkillType.Bows; bow.m_damages.m_pierce = 10f; bow.m_attack.m_attackType = Attack.AttackType.Projectile; bow.m_attack.m_attackAnimation = "bow_fire";
        var staff = Item("StaffFireball", "Staff of embers", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        staff.m_skillType = Skills.SkillType.ElementalMagic; staff.m_damages.m_fire = 40f; staff.m_attack.m_attackType = Attack.AttackType.Projectile; staff.m_attack.m_attackAnimation = "staff_fireball";
        staff.m_attack.m_attackProjectile = New("staff_fireball_projectile"); staff.m_attack.m_attackProjectile.AddComponent<Projectile>();
        var raiser = Item("StaffSkeleton", "Dead raiser", ItemDrop.ItemData.ItemType.TwoHandedWeapon);   // its attack raises a skeleton (Creatures)
        raiser.m_skillType = Skills.SkillType.BloodMagic; raiser.m_attack.m_attackAnimation = "staff_summon";
        Item("CapeLinen", "Linen cape", ItemDrop.ItemData.ItemType.Shoulder).m_useDurability = true;
        Item("CapeLox", "Lox cape", ItemDrop.ItemData.ItemType.Shoulder).m_useDurability = true;
        Item("CapeAsh", "Ashen cape", ItemDrop.ItemData.ItemType.Shoulder).m_useDurability = true;
        Item("CapeOdin", "Cape of Odin", ItemDrop.ItemData.ItemType.Shoulder).m_useDurability = true;
        Models.Cloth(GetItem("CapeLinen").transform, new Color(0.8f, 0.75f, 0.6f), new Vector3(0f, 0.3f, -0.25f), 0.8f, 1.2f);
        Models.Cloth(GetItem("CapeLox").transform, new Color(0.45f, 0.3f, 0.2f), new Vector3(0f, 0.3f, -0.25f), 0.8f, 1.2f);
        Item("HelmetMage", "Mage hood", ItemDrop.ItemData.ItemType.Helmet).m_useDurability = true;
        Item("ArmorRagsChest", "Rag tunic", ItemDrop.ItemData.ItemType.Chest).m_useDurability = true;
        Item("ArmorRagsLegs", "Rag pants", ItemDrop.ItemData.ItemType.Legs).m_useDurability = true;
        Item("Hair1", "Hair 1", ItemDrop.ItemData.ItemType.Customization);
        Item("Beard1", "Beard 1", ItemDrop.ItemData.ItemType.Customization);
        var meat = Item("CookedMeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20);
        meat.m_food = 30f; meat.m_foodStamina = 10f;
        Item("Fish1", "Perch", ItemDrop.ItemData.ItemType.Fish);
        Item("RawMeat", "Boar meat", M, 20); Item("CarrotSeeds", "Carrot seeds", M, 100);
        Item("Raspberry", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50).m_food = 7f; Item("Carrot", "Carrot", ItemDrop.ItemData.ItemType.Consumable, 50).m_food = 10f;
        var knife = Item("KnifeFlint", "Flint knife", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        knife.m_useDurability = true; knife.m_maxQuality = 4; knife.m_skillType = Skills.SkillType.Knives; knife.m_damages.m_slash = 10f;
        var pick = Item("PickaxeAntler", "Antler pickaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        pick.m_skillType = Skills.SkillType.Pickaxes; pick.m_damages.m_pickaxe = 20f; pick.m_attack.m_spawnOnHitTerrain = GuardPrefabs.Dig();
        GetItem("Fish1").AddComponent<Fish>().m_name = "$item_fish1";
        foreach (var t in new[] { "Troll", "Wolf", "Boar", "Greyling", "DraugrElite", "Goblin", "Lox" })
            Item("Trophy" + t, t + " trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 10);
        // The hammer builds the world's pieces (their costs are these items).
        hammer.m_buildPieces.m_pieces.AddRange(WorldPrefabs.Pieces(GetItem));
        return s_items;
    }

    /// The creature prefabs: Character (Humanoid for the ones that carry gear), MonsterAI, a trophy drop;
    /// Wolf, Boar and Lox can be tamed.
    public static List<GameObject> Creatures()
    {
        if (s_creatures.Count > 0 && s_creatures[0] != null) return s_creatures;
        s_creatures.Clear();
        Items();
        void Creature(string name, string text, float health, Character.Faction faction, bool humanoid, bool tameable, string trophy)
        {
            var go = New(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<ZSyncTransform>();
            var c = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
            var key = "enemy_" + name.ToLowerInvariant();
            Localization.instance.AddWord(key, text);
            c.m_name = "$" + key; c.m_health = health; c.m_faction = faction;
            go.AddComponent<MonsterAI>();
            if (tameable) go.AddComponent<Tameable>();
            var drop = go.AddComponent<CharacterDrop>();
            var t = GetItem("Trophy" + trophy);
            if (t != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = t, m_chance = 1f });
            if (humanoid) { var h = (Humanoid)c; h.m_defaultItems = new[] { GetItem("AxeFlint") }; go.AddComponent<VisEquipment>(); }
            Child(go, "Visual").AddComponent<Animator>();   // its looks (an NPC can take this body)
            s_creatures.Add(go);
        }
        Creature("Troll", "Troll", 600f, Character.Faction.ForestMonsters, false, false, "Troll");
        Creature("Wolf", "Wolf", 80f, Character.Faction.ForestMonsters, false, true, "Wolf");
        Creature("Boar", "Boar", 10f, Character.Faction.AnimalsVeg, false, true, "Boar");
        Creature("Greyling", "Greyling", 20f, Character.Faction.ForestMonsters, false, false, "Greyling");
        Creature("Draugr_Elite", "Draugr elite", 210f, Character.Faction.ForestMonsters, true, false, "DraugrElite");
        Creature("Goblin", "Fuling", 70f, Character.Faction.ForestMonsters, true, false, "Goblin");
        Creature("Lox", "Lox", 1000f, Character.Faction.AnimalsVeg, false, true, "Lox");
        // Every creature in this list gets the same 50 health and no trophy drop, because the
        // trophy name is empty and GetItem then finds nothing. In the game their health differs
        // (Deer has 10, Eikthyr 500) and most of them drop a trophy.
        foreach (var n in new[] { "Deer", "Neck", "Greydwarf", "Skeleton", "Draugr", "Blob", "Leech", "Surtling", "Wraith", "Wolf_cub", "Eikthyr" })
            Creature(n, n.Replace('_', ' '), 50f, n == "Deer" ? Character.Faction.AnimalsVeg : n == "Eikthyr" ? Character.Faction.Boss : Character.Faction.ForestMonsters, false, false, "");
        s_creatures.Find(g => g.name == "Wolf").AddComponent<Procreation>().m_offspring = s_creatures.Find(g => g.name == "Wolf_cub");
        GetItem("StaffSkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_spawnOnTrigger = s_creatures.Find(g => g.name == "Skeleton");
        return s_creatures;
    }
    static GameObject Child(GameObject parent, string name) { var c = New(name); c.transform.SetParent(parent.transform, false); return c; }

    /// What the world spawns (the game's data): the zones' spawn list, a raid, a crypt room with a spawner.
    /// Every creature but the boss (summoned at its altar) and the cub (born of a tame wolf).
    public static void SetupSpawns()
    {
        var spawned = Creatures().Where(g => g.name != "Eikthyr" && g.name != "Wolf_cub" && g.name != "Draugr_Elite").ToList();
        var zone = New("_ZoneCtrl");
        var list = zone.AddComponent<SpawnSystemList>();
        list.m_spawners.AddRange(spawned.Select(g => new SpawnSystem.SpawnData { m_name = g.name, m_prefab = g }));
        zone.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        if (ZoneSystem.instance != null) ZoneSystem.instance.m_zoneCtrlPrefab = zone;
        RandEventSystem.instance?.m_events.Add(new RandomEvent { m_name = "army_boars", m_spawn = { new SpawnSystem.SpawnData { m_prefab = GetCreature("Boar") } } });
        var crypt = New("Crypt_room");
        Child(crypt, "spawner").AddComponent<CreatureSpawner>().m_creaturePrefab = GetCreature("Draugr_Elite");
        DungeonDB.instance?.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(crypt) });
    }
    static GameObject GetCreature(string name) => Creatures().Find(g => g.name == name);

    /// The Player prefab: ZNetView (its ZDO follows the transform), Player, VisEquipment, Skills.
    public static GameObject PlayerPrefab()
    {
        if (s_player != null) return s_player;
        s_player = New("Player");
        s_player.AddComponent<ZNetView>();
        s_player.AddComponent<ZSyncTransform>();
        s_player.AddComponent<Player>();
        s_player.AddComponent<VisEquipment>();
        s_player.AddComponent<Skills>();
        Child(s_player, "Visual").AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "player" };   // animated (no clips)
        return s_player;
    }

    /// Every prefab of this file and the world's pieces (for ZNetScene).
    public static List<GameObject> All()
    {
        var all = new List<GameObject>(Items());
        all.AddRange(WorldPrefabs.Pieces(GetItem));
        all.AddRange(Creatures());
        all.AddRange(FarmPrefabs.Pickables(GetItem));
        all.AddRange(GuardPrefabs.Nature());
        all.Add(TraderPrefabs.Haldor(GetItem));
        all.Add(PlayerPrefab());
        return all;
    }

    /// Makes ObjectDB with the items (and the extra ones given); its Awake (which the plug-in patches) runs with them in.
    public static ObjectDB StartObjectDB(IEnumerable<GameObject> extraItems = null)
    {
        var go = new GameObject("ObjectDB");
        go.SetActive(false);
        var db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(Items());
        if (extraItems != null) db.m_items.AddRange(extraItems);
        FarmPrefabs.Recipes(db, GetItem);
        go.SetActive(true);
        return db;
    }

    /// Spawns the local player at a spot: its id and name go on the character's ZDO and to ZNet.
    public static Player SpawnLocalPlayer(string name, long playerID, Vector3 position)
    {
        var go = Object.Instantiate(PlayerPrefab(), position, Quaternion.identity);
        go.name = "Player";
        var p = go.GetComponent<Player>();
        p.SetPlayerID(playerID, name);
        Player.m_localPlayer = p;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_playerID, playerID);
            view.GetZDO().Set(ZDOVars.s_playerName, name ?? "");
            ZNet.instance?.SetCharacterID(view.GetZDO().m_uid);
        }
        return p;
    }
}
