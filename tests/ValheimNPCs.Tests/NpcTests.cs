/*
 * Drives a simulated world through scripted input lines (spawn, equip, place, click, type, wait,
 * goto) and checks what each NPC feature leaves behind: its synced values, its transform, the
 * client's lists and the saved files. The helpers build on each other: Place puts an NPC down,
 * Config opens its config window on the General page, and AutoLife and Guard use that window to
 * set a mode before a test starts. Hold uses the dress window to put one item in a hand. Each test
 * makes its own World in a using block, so nothing carries over between tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs B1-B11 (JOBS.md): NPCs placed with the hammer, configured, dressed, living their day, guarding.</summary>
public class NpcTests
{
    /// <summary>The admin's hammer places an NPC 2 m in front of the player.</summary>
    internal static NpcComponent Place(World w)
    {
        // The NPC hammer has to be in the inventory and equipped before "place NPC" can do
        // anything. The assertion only looks for the refusal text, so any other reply counts as
        // success.
        w.Do("spawn HammerNPC");
        w.Do("equip HammerNPC");
        Assert.DoesNotContain("not placed", w.Do("place NPC"));
        // The newest NPC is taken to be the last entry of NpcComponent.All, so callers get back
        // the one just placed.
        return NpcComponent.All.Last();
    }

    /// <summary>AltPlace+E: the config window, on its first page (it reopens on the page it was left at).</summary>
    static string Config(World w, string name = "Villager")
    {
        // The shift modifier opens the config window rather than the NPC's function. Clicking
        // General afterwards resets the page the window remembers, so every caller starts from the
        // same page and field numbers.
        var shown = w.Do("use " + name + " shift");
        return shown + w.Do("click General");
    }

    /// <summary>An NPC placed with auto life on (Routine: "use what's nearby").</summary>
    static NpcComponent AutoLife(World w)
    {
        var npc = Place(w);
        Config(w);
        // Clicking Off on the Routine page turns on "use what's nearby", and Escape closes the
        // window so the NPC's life can run.
        foreach (var l in new[] { "click Routine", "click Off", "key Escape" }) w.Do(l);
        return npc;
    }

    /// <summary>An NPC placed as a guard.</summary>
    static NpcComponent Guard(World w)
    {
        var npc = Place(w);
        Config(w);
        foreach (var l in new[] { "click Guard", "click Save", "key Escape" }) w.Do(l);
        return npc;
    }

    /// <summary>Alt+E: the guard's gear taken off, then the item put in that hand.</summary>
    static void Hold(World w, string hand, string item)
    {
        // Gear is removed first so the chosen item is the only thing in the hands. Callers pass
        // "Right hand" or "Left hand" as the tab label and the item's display name as the button.
        foreach (var l in new[] { "use Villager alt", "click Remove gear", "click " + hand, "click " + item, "key Escape" }) w.Do(l);
    }

    static string SavedNpcs(World w)
    {
        // Forces the server to write its NPC registry now, so the test reads the current npcs.json
        // and not an older copy.
        Server.Save(true);
        return File.ReadAllText(Path.Combine(w.Dir, "npcs.json"));
    }

    [Fact]
    public void B1_OnlyAdminsEquipTheNpcHammer()
    {
        using var w = new World();
        // The recipe stays enabled for everyone. The admin check runs when the hammer is equipped,
        // not when it is crafted.
        Assert.True(ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_HammerNPC").m_enabled);
        w.Do("spawn HammerNPC");
        // Admin status is switched off only for the refused attempt and switched back on, so the
        // same hammer can then be equipped.
        Client.IsAdmin = false;
        var said = w.Do("equip HammerNPC");
        Assert.Contains("not equipped", said);
        Assert.Contains(Translations.Get("msg_hammer_admin"), said);
        Client.IsAdmin = true;
        Assert.DoesNotContain("not equipped", w.Do("equip HammerNPC"));
    }

    [Fact]
    public void B2_PlacedNpcHasUidDefaultLookAndIsRegistered()
    {
        using var w = new World();
        var npc = Place(w);
        // A freshly placed NPC gets an eight-character Uid and an init flag in its ZDO, and its
        // default look includes the rag tunic.
        Assert.Equal(8, npc.Uid.Length);
        Assert.Equal(1, npc.Zdo.GetInt("vnpc_init"));
        Assert.Contains("chest=ArmorRagsChest", UI.NpcEditor.LookOf(npc.Zdo));
        // Registration reaches the server's registry only after a delay, which is why the test
        // waits before reading the saved file.
        w.Do("wait 2");
        Assert.Contains(npc.Uid, SavedNpcs(w));
    }

    [Fact]
    public void B3_ConfigWindowSavesNameFunctionAndHours()
    {
        using var w = new World();
        var npc = Place(w);
        Assert.Contains("Configure NPC", Config(w));
        // Field 1 on the General page is the name box, as it is in the other tests.
        w.Do("type 1 Bob");
        w.Do("click Banker");
        Assert.Contains("NPC saved", w.Do("click Save"));
        w.Do("click Routine");
        w.Do("click 8h-22h");
        Assert.Equal("Bob", npc.Name);
        Assert.Equal(NpcComponent.RoleBank, npc.Function);
        // Clicking the 8h-22h preset stores the open and close hours as two ints in the ZDO, and
        // those same keys drive the schedule checks below.
        Assert.Equal((8, 22), (npc.Zdo.GetInt(NpcLife.KOpen), npc.Zdo.GetInt(NpcLife.KClose)));
        Assert.Contains(Client.Npcs, n => n.uid == npc.Uid && n.name == "Bob" && n.function == NpcComponent.RoleBank);
    }

    [Fact]
    public void B4_DressWindowSetsBodyAndHandItem()
    {
        using var w = new World();
        var npc = Place(w);
        Assert.Contains("Dress NPC", w.Do("use Villager alt"));
        w.Do("click Female");
        w.Do("click Right hand");
        w.Do("click Flint axe");
        // The hand item is stored as the stable hash of its prefab name, not as the name itself.
        Assert.Equal("AxeFlint".GetStableHashCode(), npc.Zdo.GetInt("RightItem"));
        // LookOf begins with the body flag, and choosing Female makes it "1;".
        Assert.StartsWith("1;", UI.NpcEditor.LookOf(npc.Zdo));
    }

    [Fact]
    public void B5_TemplateSavedPlacedFromTheHammerAndDeleted()
    {
        using var w = new World();
        Place(w);
        Config(w);
        w.Do("type 1 Smith");
        w.Do("click Merchant");
        Assert.Contains("Template saved: Smith", w.Do("click Save as template"));
        // Templates go to a file in the plugin folder and not in the world directory, so they are
        // shared across worlds.
        Assert.Contains("Smith", File.ReadAllText(Path.Combine(Plugin.Folder, "modelos.json")));
        w.Do("key Escape");
        // The template becomes its own hammer piece named after it. The reply is split into lines,
        // and any line beginning with "no piece" or "not placed" fails the test.
        Assert.Null(w.Do("place Smith").Split('\n').FirstOrDefault(l => l.StartsWith("no piece") || l.StartsWith("not placed")));
        var copy = NpcComponent.All.Last();
        Assert.Equal(("Smith", NpcComponent.RoleShop), (copy.Name, copy.Function));
        w.Do("key F8");
        w.Do("click NPC templates");
        w.Do("click Delete NPC");
        w.Do("click Click again");
        // Deleting from the F8 panel takes two clicks, like deleting an NPC.
        Assert.DoesNotContain(Client.Templates, t => t.name == "Smith");
    }

    [Fact]
    public void B6_DeletedNpcIsUnregistered()
    {
        using var w = new World();
        var npc = Place(w);
        var uid = npc.Uid;
        w.Do("wait 2");
        Assert.Contains(Client.Npcs, n => n.uid == uid);
        // The hammer's remove command does not work on NPCs. The config window is the only way to
        // delete one.
        Assert.Contains("nothing removed", w.Do("remove"));   // the hammer does not remove an NPC
        Config(w);
        foreach (var l in new[] { "click Delete NPC", "click General", "click Delete NPC" }) w.Do(l);   // a redraw unarms it
        Assert.NotEmpty(NpcComponent.All);
        // Only the second click, made right after an armed first click, removes the NPC. It also
        // drops the NPC from the client list and the saved registry.
        w.Do("click Click again");
        Assert.Empty(NpcComponent.All);
        Assert.DoesNotContain(Client.Npcs, n => n.uid == uid);
        Assert.DoesNotContain(uid, SavedNpcs(w));
    }

    [Fact]
    public void B7_AutoLifeSitsOnANearChairAndGreetsANearPlayer()
    {
        using var w = new World();
        var npc = Place(w);
        Config(w);
        w.Do("click Routine");
        w.Do("click Off");                 // "use what's nearby" on
        // The {nome} placeholder in the greeting is filled with the player's name, which the later
        // assertion expects to be "Host".
        w.Do("type 1 Hello, {nome}!");
        w.Do("click Save");
        w.Do("key Escape");
        w.Do("spawn Hammer");
        w.Do("spawn Wood 5");
        w.Do("equip Hammer");
        // The chair is placed while standing at x 6, z 0. Since pieces land 2 m in front, the seat
        // ends up near (6, 2), which is the position asserted below.
        w.Do("goto 6 0");
        w.Do("place piece_chair");
        // The player moves away to (0, -8) so the NPC's search for somewhere to sit is not blocked
        // by the player standing nearby, then gets 25 s to walk there.
        w.Do("goto 0 -8");
        w.Do("wait 25");
        Assert.Equal("attach_chair", npc.Zdo.GetString(NpcLife.KAct));
        Assert.Equal(new Vector3(6f, 32f, 2f), npc.transform.position);
        // Walking back within a few metres of the chair is what makes the greeting appear in the
        // returned text.
        Assert.Contains("Hello, Host!", w.Do("goto 6 -2"));
    }

    [Fact]
    public void B7_AutoLifeBathesInATubWithItsOutfitHidden()
    {
        using var w = new World();
        var npc = AutoLife(w);
        Assert.NotNull(npc.transform.Find("ArmorRagsChest"));   // the tunic's model, worn
        foreach (var l in new[] { "spawn Hammer", "spawn Wood 10", "equip Hammer", "goto 6 0", "place piece_bathtub", "goto 0 -8", "wait 25" }) w.Do(l);
        // A bathtub counts as a chair whose action carries BathTag, and while bathing the NPC
        // hides its outfit model.
        Assert.Equal("attach_chair" + NpcLife.BathTag, npc.Zdo.GetString(NpcLife.KAct));
        Assert.Equal(new Vector3(6f, 32f, 2f), npc.transform.position);
        Assert.Null(npc.transform.Find("ArmorRagsChest"));
    }

    /// <summary>A chair up on a floor of two poles and two floors: the NPC climbs the ladder to it.</summary>
    [Fact]
    public void B7_AutoLifeClimbsALadderToASeatUpstairs()
    {
        using var w = new World();
        var npc = AutoLife(w);
        foreach (var l in new[] { "spawn Hammer", "spawn Wood 20", "equip Hammer", "goto 6 1", "place wood_pole", "place wood_floor", "goto 8 1", "place wood_pole",
                     "place wood_floor", "goto 8 -1", "place wood_ladder", "goto 6 1", "place piece_chair", "goto 0 -8" }) w.Do(l);
        bool onTheLadder = false;
        // At most 80 half-second steps (40 s). The loop stops as soon as the NPC is seen part way
        // up the ladder, so a run that skips the ladder fails.
        for (int i = 0; i < 80 && !onTheLadder; i++)
        {
            w.Do("wait 0.5");
            onTheLadder = npc.transform.position.z < 2f && npc.transform.position.y > 32.5f;   // half way up, in front of the floor
        }
        Assert.True(onTheLadder);
        w.Do("wait 10");
        Assert.Equal("attach_chair", npc.Zdo.GetString(NpcLife.KAct));
        // The seat upstairs sits 2.2 m above the ground-floor chair's height (34.2 against 32),
        // and the NPC must be within 1 cm of it.
        Assert.InRange(Vector3.Distance(new Vector3(6f, 34.2f, 3f), npc.transform.position), 0f, 0.01f);   // on the chair upstairs
    }

    /// <summary>The schedule: open and close hours (wrapping past midnight), against the game's time of day.</summary>
    [Fact]
    public void B7_OpeningHoursFollowTheTimeOfDay()
    {
        using var w = new World();
        var z = Place(w).Zdo;
        // Writes both hours into the ZDO and asks IsOpen. Each call overwrites the previous pair,
        // so the cases do not depend on each other.
        bool Open(int open, int close) { z.Set(NpcLife.KOpen, open); z.Set(NpcLife.KClose, close); return NpcLife.IsOpen(z); }
        // The world starts between 6h and 7h. Each case below is worked out at that hour.
        Assert.InRange(NpcLife.Hour, 6f, 7f);
        // Open 0 and close 0 means always open.
        Assert.True(Open(0, 0));
        Assert.True(Open(6, 18));
        // At 6.x with hours 8 to 18 the NPC is not open yet, while 6 to 18 already counts as open,
        // so the opening hour itself is included.
        Assert.False(Open(8, 18));
        // 20 to 8 wraps past midnight: 6.x is before 8, so it is open. With 20 to 6 the close hour
        // has passed, so it is closed and SleepTime holds.
        Assert.True(Open(20, 8));
        Assert.False(Open(20, 6));
        Assert.True(NpcLife.SleepTime(z));
    }

    [Fact]
    public void B8_GuardFightsWithAxeBowAndStaff()
    {
        using var w = new World();
        var npc = Guard(w);
        // Each weapon is held in turn and tested against a new Greyling. The attack stored in
        // "vnpc_atk" must start with that weapon's animation name.
        foreach (var (slot, item, anim) in new[] { ("Right hand", "Flint axe", "swing_axe"), ("Left hand", "Crude bow", "bow_fire"), ("Right hand", "Staff of embers", "staff_fireball") })
        {
            Hold(w, slot, item);
            w.Do("goto 0 -10");
            w.Do("spawn Greyling");
            var foe = Character.GetAllCharacters().Last();
            w.Do("wait 6");
            // A destroyed Unity object compares equal to null, so a foe that has already despawned
            // also passes. The item name is the failure message.
            Assert.True(foe == null || foe.IsDead(), item);
            Assert.StartsWith(anim, npc.Zdo.GetString("vnpc_atk"));
            w.Do("goto 0 0");
        }
        // With no foe, the melee guard trains at a training dummy near its post.
        Hold(w, "Right hand", "Flint axe");
        foreach (var l in new[] { "spawn Hammer", "spawn Wood 4", "equip Hammer", "goto 5 0", "place piece_TrainingDummy", "goto 0 -8" }) w.Do(l);
        var dummy = Character.GetAllCharacters().Last();
        // With no foe in range, the melee guard walks to the dummy and strikes it. The long wait
        // allows for the idle time before training starts.
        w.Do("wait 260");
        Assert.True(dummy.GetHealth() < dummy.GetMaxHealth());
    }

    [Fact]
    public void B8_GuardWithADeadRaiserSummonsAtMostTwoSkeletonsForAMinute()
    {
        using var w = new World();
        var npc = Guard(w);
        Hold(w, "Right hand", "Dead raiser");
        foreach (var l in new[] { "goto 0 -10", "spawn Troll", "wait 2" }) w.Do(l);
        Character[] Summons() => Character.GetAllCharacters().Where(c => c.name.StartsWith("Skeleton") && c.IsTamed()).ToArray();
        // Two seconds after the troll appears, exactly one tamed skeleton exists.
        var first = Assert.Single(Summons());
        Assert.Equal("staff_summon", npc.Zdo.GetString("vnpc_atk"));
        w.Do("wait 30");
        // A second summon follows within 30 s, and the count never goes above two.
        Assert.Equal(2, Summons().Length);
        w.Do("wait 30");                    // the first one's minute is over
        // After 62 s the first skeleton has been destroyed. Unity's null comparison makes the old
        // reference equal null, and a fresh one has taken its place, so the count is two again.
        Assert.True(first == null);
        Assert.Equal(2, Summons().Length);
        // Removing the troll ends the fight. The 61 s wait checks that summons still expire after
        // their minute instead of staying around.
        ZNetScene.instance.Destroy(Character.GetAllCharacters().Single(c => c.name.StartsWith("Troll")).gameObject);
        w.Do("wait 61");                    // the fight is over, and the summons still go at their minute
        Assert.Empty(Summons());
    }

    [Fact]
    public void B8_GuardWithABowTrainsAtTheArcheryTarget()
    {
        using var w = new World();
        var npc = Guard(w);
        Hold(w, "Left hand", "Crude bow");
        foreach (var l in new[] { "spawn Hammer", "spawn Wood 4", "equip Hammer", "goto 5 0", "place piece_ArcheryTarget", "goto 0 -8", "wait 260" }) w.Do(l);
        Assert.Equal("bow_fire", npc.Zdo.GetString("vnpc_atk"));
        // The stored aim point is the target's own position: placed from x 5, it lands 2 m ahead
        // at height 33.
        Assert.Equal(new Vector3(5f, 33f, 2f), npc.Zdo.GetVec3("vnpc_atkto", Vector3.zero));   // shot at the target
    }

    [Fact]
    public void B9_CreatureBodyAndRacesOfTheRaceMods()
    {
        // mods: true loads the race mods, whose races appear in the body and race lists.
        using var w = new World(mods: true);
        var npc = Place(w);
        Config(w);
        w.Do("click Human");
        w.Do("click Troll");
        w.Do("wait 1");
        Assert.False(npc.Body.Human);
        Assert.NotNull(npc.transform.Find("ValheimNPCs_Body"));
        // The creature body is a child object named ValheimNPCs_Body. Choosing Human again gives
        // back a human body.
        w.Do("click Troll (Troll)");
        w.Do("click Human");
        w.Do("wait 1");
        Assert.True(npc.Body.Human);
        w.Do("click None");
        w.Do("click Dwarf");
        w.Do("wait 1");
        Assert.Equal("vr:anao", npc.Zdo.GetString(NpcRace.KRace));
        // The race id is stored with its mod prefix, and the dwarf race shrinks the NPC to 0.85 of
        // its scale.
        Assert.Equal(0.85f, npc.transform.localScale.x, 3);
        w.Do("click Dwarf");
        w.Do("click Elf Linejaeseras");
        w.Do("wait 1");
        // Switching to the other mod's elf race sets the scale back to 1 and adds that mod's
        // visual child.
        Assert.Equal(Vector3.one, npc.transform.localScale);
        Assert.NotNull(npc.transform.Find("LNE_RaceVisual_LNE_Race_Elf"));
    }

    [Fact]
    public void B10_SpawnCatalogueKeepsWhatTheWorldSpawnsAndCachesIt()
    {
        using var w = new World();
        w.Do("key F8");
        w.Do("click Hunts");
        var picker = w.Do("click Troll");
        // The hunt picker lists creatures a spawned creature gives birth to and those from dungeon
        // spawners, but not bosses that can only be summoned.
        Assert.Contains("Wolf cub", picker);        // born of a spawned wolf
        Assert.Contains("Draugr elite", picker);    // a crypt room's spawner
        Assert.DoesNotContain("Eikthyr", picker);   // only summoned
        // The same list is cached as a plain text file with one prefab name per line.
        var cache = File.ReadAllLines(Path.Combine(Plugin.Folder, "cache", "criaturas.txt"));
        Assert.Contains("Boar", cache);
        Assert.DoesNotContain("Eikthyr", cache);
    }

    [Fact]
    public void B11_UseOpensTheWindowOfTheFunction()
    {
        using var w = new World();
        Place(w);
        Config(w);
        w.Do("click Banker");
        w.Do("click Save");
        w.Do("key Escape");
        // After Banker is saved, a plain use without modifiers opens the bank window instead of
        // the config window.
        Assert.Contains("Bank", w.Do("use Villager"));
    }

    /// <summary>Why a player may not use an NPC: hours first, then the access rule; admins pass.</summary>
    [Fact]
    public void B11_CanUseRefusesByHoursVipTagGuildAndRace()
    {
        using var w = new World(mods: true);
        var npc = Place(w);
        var z = npc.Zdo;
        string Why(string access, int open = 0, int close = 0)
        {
            // Writes the access rule and the hours, then returns CanUse's reason, or null when use
            // is allowed.
            z.Set(NpcComponent.KAccess, access); z.Set(NpcLife.KOpen, open); z.Set(NpcLife.KClose, close);
            return npc.CanUse(out var reason) ? null : reason;
        }
        Client.IsAdmin = false;
        // The hours check comes first: with hours 8 to 18 at 6.x, the reason is the closed message
        // mentioning 08h, even though the rule is vip.
        Assert.Contains("08h", Why("vip", 8, 18));
        Assert.Equal(Translations.Get("msg_npc_vip_only"), Why("vip"));
        Assert.Equal(Translations.F("msg_npc_tag_only", "Chief"), Why("tag:Chief"));
        Assert.Equal(Translations.F("msg_npc_guild_only", "Wolves"), Why("guild:Wolves"));
        ValheimRacesPlugin.ChooseRace(Player.m_localPlayer, "anao");
        // The player's race is set to "anao". A rule listing only other races is refused, and the
        // message gives the listed races' display names.
        Assert.Equal(Translations.F("msg_npc_race_only", "Elf, Durvani"), Why("race:vr:elfo,vrf:Anao"));
        // An entry can also be a race's display name, and here "Dwarf" matches the player's race,
        // so use is allowed. An empty list after "race:" sets no limit.
        Assert.Null(Why("race:vr:elfo,Dwarf"));
        Assert.Null(Why("race:"));
        Why("", 8, 18);
        // A closed NPC answers a use with ClosedText instead of opening its window.
        Assert.Contains(NpcLife.ClosedText(z), w.Do("use Villager"));
        Client.IsAdmin = true;
        // Admins pass both the hours and the access rule.
        Assert.Null(Why("vip", 8, 18));
    }
}
