/*
 * Drives the plugin's territory system end to end through the test World. The host player clicks
 * and types through the windows, and second players send raw requests through Op. Each test then
 * checks the synced client state, the coin count or the messages a peer received. Plugin settings
 * are changed inside each test, before or after the World starts as the step needs. BobsTerritory
 * sets up Bob's placed claim at (200, 200) for F3. Rules_ and Poi_ call TerritoryRules and
 * TerritoryPoi directly.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs F1-F5 (JOBS.md): territories bought, placed, kept, protected, shown and paid for.</summary>
public class TerritoryTests
{
    [Fact]
    public void F1_BuyAtTheNpcPlaceEditGrantPayUpgradeAbandon()
    {
        // cheaper sizes and levels, set before the world starts too, so the handshake carries them to the window
        void Cheap() { if (Plugin.TerritorySizes == null) return; Plugin.TerritorySizes.Value = "Pequeno:20:100:50"; Plugin.TerritoryLevels.Value = "2:10:15:10,3:10:30:20"; }
        Cheap();
        using var w = new World();
        Cheap();
        w.Join("Bob");
        w.Do("spawn Coins 999");
        foreach (var l in new[] { "spawn ValheimNPC", "use Villager shift", "click General", "click Territories", "click Save", "key Escape", "use Villager" })
            w.Do(l);
        w.Do("click Buy");   // the tab; the guide shows first while one has no territory
        // Buying Pequeno takes its price of 100, the second figure of the size entry.
        Assert.Contains("Territory bought (Pequeno)", w.Do("click Buy #2"));
        w.Do("key Escape");
        w.Do("goto 200 200");
        w.Do("key L");
        Assert.Contains("Territory placed", w.Do("click Place it here"));
        w.Do("type 1 Home");
        Assert.Contains("Territory saved", w.Do("click Save"));
        w.Do("type 2 Bob");
        w.Do("click Add");
        // Paying a week takes Pequeno's upkeep of 50, the third figure of the size entry.
        Assert.Contains("Upkeep paid: Home", w.Do("click Pay 1 week"));
        // At level 1 a raid can still pick a point here, the baseline the level 3 check below is
        // compared with.
        Assert.NotEmpty(RandEventSystem.instance.GetValidEventPoints(null, Player.GetAllPlayers()));
        // Each level costs 10 here, the second figure of each level entry.
        Assert.Contains("Home is now level 2", w.Do("click Level 2"));
        w.Do("click Level 3");
        var t = Client.MyTerritories.Single();
        // 26 is Pequeno's 20 m widened by level 3's 30%, the third figure of its entry; Bob, added
        // through field 2, holds every permission.
        Assert.Equal(("Home", 3, 26f, TerritoryRules.Everything), (t.name, t.level, t.radius, t.players.Single(a => a.name == "Bob").perms));
        // More than 13 days are paid ahead after paying one week, so the purchase itself started
        // the claim with time already paid.
        Assert.True(t.paidUntil > Client.Now + 13 * 86400);
        // 999 coins less the price of 100, one week's upkeep of 50 and two levels at 10 each
        // leaves 829.
        Assert.Equal(999 - 100 - 50 - 10 - 10, ItemUtil.Count("Coins"));
        // from level 3 (NivelSemInvasao) no raid starts where a player stands inside
        Assert.Empty(RandEventSystem.instance.GetValidEventPoints(null, Player.GetAllPlayers()));
        // Standing 60 m east of the centre puts the player outside the 26 m radius.
        w.Do("goto 260 200");   // outside it one does
        Assert.NotEmpty(RandEventSystem.instance.GetValidEventPoints(null, Player.GetAllPlayers()));
        w.Do("click Abandon");
        // Abandoning asks again, and the second click on "Confirm?" does the removal.
        Assert.Contains("Territory removed: Home", w.Do("click Confirm?"));
        Assert.Empty(Client.Territories);
    }

    /// <summary>A second player's request with its arguments, as the client writes them.</summary>
    static void Op(ZNetPeer peer, string op, params object[] args) => World.As(peer, op, p =>
    {
        // Each argument is written with the packet writer for its runtime type, so callers must
        // pass long ids, float coordinates and int flags as the server reads them; other types are
        // skipped.
        foreach (var a in args)
            switch (a) { case string s: p.Write(s); break; case long l: p.Write(l); break; case float f: p.Write(f); break; case int i: p.Write(i); break; case bool b: p.Write(b); break; }
    });

    [Fact]
    public void F1_PlacementRefusedNearPoiOverAnotherInAWarZoneAndTwice()
    {
        using var w = new World();
        Plugin.TerritorySizes.Value = "Pequeno:20:100:50";
        // With no preparation time and no cost, the declared war is live at once and has a zone
        // for the placement check.
        Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 0;
        // Creates an admin zone of radius 30 (the first float) around (200, 200), which the
        // attempt at (210, 210) overlaps.
        Client.Send("terr_admin_create", p => { p.Write(""); p.Write(""); p.Write(30f); p.Write(200f); p.Write(200f); p.Write(32f); });
        var bob = w.Join("Bob");
        // the host's guild at war with Bob's: the war has a zone
        w.Guild("Anns", "AN");
        w.Guild("Bobs", "BO", bob, "#0000FF");
        // The guild list is fetched so the declaration below can look up the Bobs guild's id.
        Client.Send("g_list", p => { });
        w.Do("wait 0.5");
        Client.Send("g_war_declare", p => { p.Write(Client.GuildList.Single(g => g.name == "Bobs").id); p.Write(0L); });
        w.Do("wait 2");
        var war = Client.MyWars.Single();
        // Bob buys without placing, so the claim exists unplaced until a terr_place succeeds.
        Op(bob, "terr_buy", "Pequeno", 100L);
        w.Do("wait 0.5");
        var id = Client.Territories.Single(t => t.ownerName == "Bob").id;
        // Each spot trips one result in order: (0, 0) is by the start temple, (210, 210) falls in
        // the admin zone, the war zone is refused, (900, 900) is placed, and (500, 900) is refused
        // because the claim is already placed.
        foreach (var (x, z) in new[] { (0f, 0f), (210f, 210f), (war.zoneX, war.zoneZ), (900f, 900f), (500f, 900f) })
        {
            ZDOMan.instance.GetZDO(bob.m_characterID).SetPosition(new Vector3(x, 32f, z));   // Bob stands where he places it
            Op(bob, "terr_place", id, x, 32f, z);
            w.Do("wait 0.1");
        }
        // Bob tries to abandon the admin zone he does not own, which gives the last expected
        // refusal.
        Op(bob, "terr_abandon", Client.Territories.Single(t => t.adminZone).id);
        w.Do("wait 0.5");
        // Only msg_terr messages are kept, in arrival order, so the list lines up one to one with
        // the steps above.
        var got = StartTests.Received(bob).Where(m => m.op == "msg" && m.key.StartsWith("msg_terr")).Select(m => m.key);
        Assert.Equal(new[] { "msg_terr_bought", "msg_terr_poi_location", "msg_terr_overlap", "msg_terr_war_zone", "msg_terr_placed", "msg_terr_already_placed", "msg_terr_not_owner" }, got);
        // The refused second placement left the claim at 900.
        Assert.Equal(900f, Client.Territories.Single(t => t.ownerName == "Bob").x);
    }

    [Fact]
    public void F2_AdminZoneWithItsFlagsAndAGift()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        // The pole and a second player are spawned so that they stand inside the admin zone
        // created next.
        foreach (var l in new[] { "goto 300 300", "spawn wood_pole", "spawn Player", "pvp on" })
            w.Do(l);
        // Both sides have PvP on, so only the zone's no-PvP flag can stop the hit on the other
        // player.
        Object.FindObjectsOfType<Player>().Single(p => p != Player.m_localPlayer).SetPVP(true);   // the other player's own PvP toggle
        // These first hits come while the new zone is no-PvP and unbreakable, so neither may
        // count.
        foreach (var l in new[] { "key F8", "click Territories", "click Create admin zone", "hit wood_pole 30", "hit Player 5" })
            w.Do(l);
        var zone = Client.Territories.Single();
        Assert.True(zone.adminZone && zone.noPvp && zone.free);
        w.Do("click Edit");
        // Each button shows the flag's current state, so "Indestructible: on" makes the zone
        // breakable and "Infinite fuel: off" turns free fuel on. Fields 6 and 7 set the radius to
        // 40 and x to 310.
        foreach (var l in new[] { "click PvP off", "click Shield dome: on", "click Indestructible: on", "click Infinite fuel: off", "spawn fire_pit", "hit wood_pole 30", "hit Player 5",
            "type 6 40", "type 7 310", "click Apply" })
            w.Do(l);
        zone = Client.Territories.Single();
        Assert.True(!zone.noPvp && zone.noDome && zone.breakable && zone.freeFuel);
        Assert.Equal((40f, 310f), (zone.radius, zone.x));
        Assert.Equal(70f, Object.FindObjectsOfType<WearNTear>().Single(p => p.name.StartsWith("wood_pole")).GetHealth());
        var other = Object.FindObjectsOfType<Player>().Single(p => p != Player.m_localPlayer);
        // Max health less 5 shows that only one of the two 5-point hits landed, the one made after
        // the edit.
        Assert.Equal(other.GetMaxHealth() - 5f, other.GetHealth());
        var fire = Object.FindObjectOfType<Fireplace>();
        Assert.True(fire.GetFuel() > fire.m_maxFuel - 0.1f);   // topped up every frame (it starts at 3)
        w.Do("type 1 Bob");   // an owner: the row turns into a gift of a configured size
        Assert.Contains("Territory placed: Bob's territory", w.Do("click Give territory"));
        var gift = Client.Territories.Single(t => t.ownerName == "Bob");
        Assert.Equal((true, 20f), (gift.free, gift.radius));   // Pequeno's radius
        Assert.Contains(("msg", "msg_terr_given"), StartTests.Received(bob));
        w.Do("type 1");   // the panel keeps the owner field for the next world
    }

    [Fact]
    public void F5_WeeklyUpkeepFromTheBankOverdueAndRemovalByMail()
    {
        // A first World is opened and closed only to get a world name. The saved territory file
        // can then be written into that world's folder before the second World loads it.
        string name;
        using (var w0 = new World()) name = w0.Name;
        Plugin.TerritorySizes.Value = "Pequeno:20:100:50";
        // Both claims belong to the host's uid, so the host's bank pays their upkeep.
        long host = ZNet.UidOf("Host"), now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        TerritoryData Claim(string id, long paidUntil, float x) => new TerritoryData { id = id, name = id, ownerId = host, ownerName = "Host", placed = true, x = x, z = 300f, size = "Pequeno", radius = 20f, paidUntil = paidUntil };
        var file = new TerritoryFile();
        // "late" is an hour overdue, inside the grace period; "gone" is four days overdue.
        file.territories.Add(Claim("late", now - 3600, 300f));
        file.territories.Add(Claim("gone", now - 4 * 86400, 400f));
        File.WriteAllText(Path.Combine(Plugin.Folder, "mundos", name, "territorios.json"), Json.Serialize(file));
        using var w = new World(name);
        w.Do("wait 31");   // the upkeep tick runs every 30 s
        Assert.True(Client.Territories.Single().overdue);   // "gone" is past the 3 days of grace
        // One mail warns about "late" and one reports that "gone" was removed.
        Assert.Equal(2, Client.Mail.Count(m => m.text.Contains("overdue") || m.text.Contains("was removed")));
        w.Do("spawn Coins 60");
        ItemUtil.Remove("Coins", 60);   // the bank window's deposit
        Client.Send("deposit", p => { p.Write("Coins"); p.Write(60L); p.Write(false); });
        // The next tick takes the upkeep of 50 from the 60 deposited, leaving 10 and clearing the
        // overdue flag.
        w.Do("wait 31");
        var late = Client.Territories.Single();
        Assert.False(late.overdue);
        Assert.True(late.paidUntil > Client.Now);
        Assert.Equal(10, Client.Balance("Coins"));
    }

    /// <summary>Bob's territory at (200, 200) over what the host (an admin, made to obey territories) set there.</summary>
    static ZNetPeer BobsTerritory(World w, params string[] before)
    {
        Plugin.TerritorySizes.Value = "Pequeno:20:100:50";
        // With this off, the host, though an admin, meets the same checks as any outsider.
        Plugin.AdminIgnoresTerritory.Value = false;
        w.Do("goto 200 200");
        // The before steps run first, so their objects already stand where Bob's claim then goes.
        foreach (var l in before) w.Do(l);
        var bob = w.Join("Bob");
        Op(bob, "terr_buy", "Pequeno", 100L);
        w.Do("wait 0.5");
        Op(bob, "terr_place", Client.Territories.Single(t => t.ownerName == "Bob").id, 200f, 32f, 200f);
        w.Do("wait 0.5");
        return bob;
    }

    [Fact]
    public void F3_AnOutsiderCanNotTouchAnythingUntilGrantedAndPiecesStayWhole()
    {
        using var w = new World();
        // Objects and tools for the checks are spawned before the claim; the stone is dropped so
        // it lies on the ground to be picked up.
        var bob = BobsTerritory(w, "spawn Hammer", "equip Hammer", "spawn PickaxeAntler", "spawn Wood 20", "spawn Stone 1", "drop Stone", "spawn piece_chest_wood", "spawn wood_door",
            "spawn portal_wood", "spawn Wolf", "tame Wolf");
        w.Do("spawn rock4_copper");   // an ore inside a placed claim (one would have kept it from being placed)
        // Each action is paired with the permission label its refusal names. Equipping the antler
        // pickaxe has no expected refusal and only readies it for the dig.
        foreach (var (line, perm) in new[] { ("place wood_pole", "Build"), ("remove", "Dismantle"), ("use Chest", "Chests"), ("use Door", "Doors"),
            ("use Portal", "Portals"), ("use Stone", "Pick up items"), ("hit Copper 5", "Chop/mine"), ("hit Door 5", "Break buildings"),
            ("hit Wolf 5", "Tamed animals"), ("drop Wood", "Drop items"), ("equip PickaxeAntler", null), ("dig", "Terrain") })
        {
            var said = w.Do(line);
            if (perm != null) Assert.Contains($"Bob's territory: you can't {perm} here", said);
            w.Do("wait 1");
        }
        // Bob grants the host chests, damage and planting, and the seed list is then set to
        // turnips only.
        Op(bob, "terr_player", Client.Territories.Single(t => t.ownerName == "Bob").id, "Host", TerritoryRules.PChest | TerritoryRules.PDamage | TerritoryRules.PPlant);
        Plugin.TerritorySeeds.Value = "sapling_turnip";
        w.Do("wait 0.5");
        // The chest opens once chests are granted.
        Assert.DoesNotContain("nothing happens", w.Do("use Chest"));
        w.Do("hit Door 50");
        // Even with damage granted, the door keeps its full 100 health, as pieces inside the claim
        // stay whole.
        Assert.Equal(100f, Object.FindObjectsOfType<Door>().Single().GetComponent<WearNTear>().GetHealth());
        // a wild creature's hit on a tamed one inside is dropped too; outside it lands
        w.Do("spawn Troll");
        var wolf = Object.FindObjectsOfType<Character>().Single(c => c.IsTamed());
        w.Do("hit Wolf 5 by Troll");
        Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
        // Moving the wolf 100 m east takes it out of the 20 m claim.
        wolf.transform.position += new Vector3(100f, 0f, 0f);
        w.Do("hit Wolf 5 by Troll");
        Assert.Equal(wolf.GetMaxHealth() - 5f, wolf.GetHealth());
        w.Do("equip Hammer");
        w.Do("spawn CarrotSeeds 1");
        // Planting is granted, but carrot is not in the seed list set above, so it is refused.
        Assert.Contains("Bob's territory: this seed isn't allowed here.", w.Do("place sapling_carrot"));
    }

    [Fact]
    public void F4_BannerBorderDomeAndMapRingNearATerritory()
    {
        using var w = new World();
        Client.Send("terr_admin_create", p => { p.Write(""); p.Write(""); p.Write(20f); p.Write(200f); p.Write(200f); p.Write(32f); });
        // Entering prints the zone's banner line, naming it an admin zone without PvP.
        Assert.Contains("Admin zone  ·  no PvP", w.Do("goto 200 200"));
        w.Do("wait 1");
        // The border is found by its object name and by a radius equal to the zone's 20 m.
        bool Border() => Object.FindObjectsOfType<CircleProjector>().Any(c => c.name == "ValheimNPCs_TerritoryBorder" && c.m_radius == 20f);
        Assert.True(Border());
        // The shield dome takes the zone's radius too.
        Assert.Equal(20f, ShieldGenerator.m_shieldDomeEffect.m_domes.Values.Single().m_radius);
        Assert.Contains(Object.FindObjectsOfType<UnityEngine.UI.Image>(), i => i.name == "ValheimNPCs_TerritoryRing");
        // Walking away prints the leaving line, and a second later the border and dome are gone.
        Assert.Contains("you left this territory", w.Do("goto 400 400"));
        w.Do("wait 1");
        Assert.False(Border());
        Assert.Empty(ShieldGenerator.m_shieldDomeEffect.m_domes);
    }

    [Fact]
    public void Rules_SizesLevelsGeometryAndPermissions()
    {
        // Entries read name:radius:price:upkeep. "bad" lacks fields and Zero has no radius, so
        // both are dropped.
        var sizes = TerritoryRules.ParseSizes("Small:20:100:5, bad, Zero:0:1, Neg:10:-5:-1, NoUp:15:7");
        Assert.Equal(new[] { "Small", "Neg", "NoUp" }, sizes.Select(z => z.Name));
        // Negative price and upkeep come out as 0, and NoUp pays no upkeep because it gives none.
        Assert.Equal((0L, 0L, 0L), (sizes[1].Price, sizes[1].Upkeep, sizes[2].Upkeep));
        // Level entries read level:price:radius %:upkeep cut %. "1:5" is dropped and the rest come
        // back sorted by level.
        var levels = TerritoryRules.ParseLevels("3:300:30:20,1:5,2:200:15:150");
        Assert.Equal(new[] { 2, 3 }, levels.Select(l => l.Level));
        // Level 2's cut of 150 is clamped to 100.
        Assert.Equal(100f, levels[0].UpkeepCut);
        Assert.Equal((2, 3), (TerritoryRules.Next(levels, 0).Level, TerritoryRules.Next(levels, 2).Level));   // below 1 counts as 1
        // No level comes above 3, and level 1 has no entry of its own.
        Assert.Null(TerritoryRules.Next(levels, 3));
        Assert.Null(TerritoryRules.Current(levels, 1));
        // Level 3 widens 20 m by 30% to 26 and cuts 100 upkeep by 20% to 80; level 2's full cut
        // leaves 0.
        Assert.Equal((26f, 80L, 0L), (TerritoryRules.RadiusAt(20f, levels, 3), TerritoryRules.UpkeepAt(100, levels, 3), TerritoryRules.UpkeepAt(100, levels, 2)));

        // Claim a sits at the origin with radius 10, owned by 1, with doors for everyone, chests
        // for guild 2 and building for player 3. zone is an admin zone at x 5 with radius 3, and u
        // is unplaced.
        var a = new TerritoryData { id = "a", placed = true, radius = 10f, ownerId = 1, publicPerms = TerritoryRules.PDoor, guildPerms = TerritoryRules.PChest, guildIds = { 2 },
            players = { new TerritoryAccess { id = 3, perms = TerritoryRules.PBuild } } };
        var zone = new TerritoryData { id = "z", placed = true, adminZone = true, x = 5f, radius = 3f, ownerId = 1 };
        var all = new[] { a, zone, new TerritoryData { id = "u", radius = 50f } };
        // (5, 0, 0) is inside both a and zone.
        Assert.Same(zone, TerritoryRules.At(all, new Vector3(5f, 0f, 0f)));          // an admin zone beats a player's claim
        Assert.Same(a, TerritoryRules.At(all, new Vector3(-9f, 100f, 0f)));         // height does not count
        Assert.Null(TerritoryRules.At(all, new Vector3(0f, 0f, 11f)));              // an unplaced claim covers nothing
        // A circle of radius 10 at x 20 only meets a's edge, which is not overlap; at x 19 it
        // overlaps a. With a's own id passed, a is skipped, and zone at 14 m is beyond 10 + 3.
        Assert.Equal((false, true, false), (TerritoryRules.Overlaps(all, 20f, 0f, 10f, "x"), TerritoryRules.Overlaps(all, 19f, 0f, 10f, "x"), TerritoryRules.Overlaps(all, 19f, 0f, 10f, "a")));
        Assert.Single(TerritoryRules.Touching(new[] { a }, new Vector3(20f, 0f, 0f), 10f));   // meeting edges touch

        // Owner 1 gets everything and guild member 2 adds chests to the public doors. Player 3
        // adds building, stranger 4 gets doors only, and even an admin zone's owner gets nothing.
        int P(TerritoryData t, long who) => TerritoryRules.PermsOf(t, who);
        Assert.Equal((TerritoryRules.Everything, TerritoryRules.PDoor | TerritoryRules.PChest, TerritoryRules.PDoor | TerritoryRules.PBuild, TerritoryRules.PDoor, 0),
            (P(a, 1), P(a, 2), P(a, 3), P(a, 4), P(zone, 1)));
        a.overdue = true;
        // An overdue claim, like no claim at all, leaves everyone free to do everything.
        Assert.Equal((TerritoryRules.Everything, TerritoryRules.Everything), (P(a, 4), P(null, 4)));
        // Turnip is refused when the global list names only carrot and barley.
        Assert.Equal((true, false), (TerritoryRules.SeedAllowed(a, "x", ""), TerritoryRules.SeedAllowed(a, "sapling_turnip", "sapling_carrot, sapling_barley")));
        a.seeds.Add("Sapling_Turnip");
        // The claim's own list lets turnip in even though the global list lacks it, and it matches
        // regardless of case.
        Assert.True(TerritoryRules.SeedAllowed(a, "sapling_turnip", "sapling_carrot"));
    }

    [Fact]
    public void Poi_BlockerLocationOreSpawnerIgnoredAndOff()
    {
        using var w = new World();
        // K asks what blocks a claim of radius 20 centred at (x, z).
        TerritoryPoi.Kind K(float x, float z) => TerritoryPoi.Blocker(x, z, 20f).Kind;
        // the start temple: 20 m of claim + 20 m of gap + its 20 m
        Assert.Equal((TerritoryPoi.Kind.Location, TerritoryPoi.Kind.None), (K(59f, 0f), K(61f, 0f)));
        // The ore and the nest are spawned far from the start temple and from each other, so each
        // check sees only one of them.
        w.Do("goto 500 500");
        w.Do("spawn rock4_copper");
        w.Do("goto 800 800");
        w.Do("spawn Spawner_GreydwarfNest");
        var rock = Object.FindObjectOfType<MineRock>().transform.position;
        // The ore blocks a claim up to 40 m away: 20 m of claim plus 20 m of gap.
        Assert.Equal((TerritoryPoi.Kind.Ore, TerritoryPoi.Kind.None), (K(rock.x, rock.z + 39f), K(rock.x, rock.z + 41f)));
        // The nest blocks a claim placed right over it.
        Assert.Equal(TerritoryPoi.Kind.Spawner, K(800f, 800f));
        Plugin.TerritoryPoiIgnore.Value = "greydwarf";
        // A distance of -1 turns the check off, so even the start temple no longer blocks.
        Plugin.TerritoryPoiDistance.Value = -1f;
        Assert.Equal(TerritoryPoi.Kind.None, K(0f, 0f));
        // With the distance back at 20, the nest still does not block, since its name contains the
        // ignored word regardless of case.
        Plugin.TerritoryPoiDistance.Value = 20f;
        Assert.Equal(TerritoryPoi.Kind.None, K(800f, 800f));
    }
}
