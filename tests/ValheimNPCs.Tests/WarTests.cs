/*
 * Tests guild wars, hunts and the level mods' XP with the same World harness. The host acts
 * through Client.Send and World commands, and second players act through World.As. Body makes a
 * second player's character as a ZDO owned by its peer, so hits and deaths involve a real
 * attacker. Declare builds the two guilds and their war, and Hit deals damage with the attacker
 * set. ServerMember reaches the server's private lists and timers to end a war or hunt, or make an
 * automatic hunt due, without waiting in real time.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs G1-G4 (JOBS.md): guild wars, alliances and mercenaries, PvP modes, hunts and the levelling mods' XP.</summary>
public class WarTests
{

    /// <summary>The second player's character in this process (its ZDO is owned by its peer), with PvP on.</summary>
    static Player Body(World w, ZNetPeer peer, Vector3 at)
    {
        // The ZDO is owned by the peer and linked through m_characterID, so the server treats the
        // body as that player's; the short wait lets the scene build its object before
        // FindInstance.
        var z = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        z.SetOwner(peer.m_uid); z.Set(ZDOVars.s_playerID, peer.m_uid); z.Set(ZDOVars.s_playerName, peer.m_playerName); z.Set("pvp", true);
        peer.m_characterID = z.m_uid;
        w.Do("wait 0.1");
        return ZNetScene.instance.FindInstance(z).GetComponent<Player>();
    }

    /// <summary>Guilds Anns (the host) and Bobs (peer Bob), free, and the war Anns declares on Bobs.</summary>
    static GuildWar Declare(World w, ZNetPeer bob, long bag = 0)
    {
        // The guild list is refreshed before declaring so the Bobs guild's id can be looked up;
        // Assert.Single fails the test unless exactly one war follows.
        w.Guild("Anns", "An"); w.Guild("Bobs", "Bo", bob);
        Client.Send("g_list", p => { });
        w.Do("wait 0.3");
        Client.Send("g_war_declare", p => { p.Write(Client.GuildList.First(g => g.name == "Bobs").id); p.Write(bag); });
        w.Do("wait 1.5");
        return Assert.Single(Client.MyWars);
    }

    static void Hit(Character target, Character attacker, float damage)
    {
        // The attacker is set so the damage, and any kill, is credited to that character.
        var hit = new HitData(); hit.m_damage.m_slash = damage; hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    [Fact]
    public void G1_WarKillScoredRespawnAtTheBannerWithoutLossThenSurrenderGivesThePot()
    {
        using var w = new World();
        // With no preparation and no cost, the war goes live at once.
        Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 0;
        var bob = w.Join("Bob");
        w.Do("goto -1000 0");   // in the lake: the zone is put on land
        var war = Declare(w, bob);
        Assert.True(war.live);
        Assert.True(ZoneSystem.instance.GetGroundHeight(new Vector3(war.zoneX, 0f, war.zoneZ)) > ZoneSystem.instance.m_waterLevel);
        w.Do(FormattableString.Invariant($"goto {war.zoneX} {war.zoneZ}"));
        // Bob's body stands 1 m from the host inside the war zone.
        var bobBody = Body(w, bob, Player.m_localPlayer.transform.position + Vector3.right);
        // The wood shows later whether the inventory survives the death.
        w.Do("spawn Wood 5");
        w.Do("wait 1.5");
        // Inside a live war's zone, PvP is on for the host.
        Assert.True(Player.m_localPlayer.IsPVPEnabled());
        // WarField: a ring for each banner and control point, a crest banner model for each side.
        Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<CircleProjector>().Length);
        Assert.Equal(2, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "ValheimNPCs_WarBanner"));
        var ann = Player.m_localPlayer;
        // Swords at 50 is the level checked after the respawn for skill loss.
        ann.GetSkills().CheatRaiseSkill("Swords", 50f, false);
        // Bob kills the host, and as Bob's guild is the defender, this counts as a defender kill.
        Hit(ann, bobBody, 100f);
        w.Do("wait 1");
        war = Client.Wars.First(x => x.id == war.id);
        Assert.Equal(1, war.defenderKills);
        Assert.True(war.defenderScore > 0);
        Assert.Contains(StartTests.Received(bob), m => m.op == "war_trophy");
        // After the respawn delay a new local player exists.
        w.Do("wait 11");
        Assert.NotSame(ann, Player.m_localPlayer);
        // The y is copied from the player, so only the horizontal distance to the attacker banner
        // counts.
        Assert.InRange(Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(war.aBannerX, Player.m_localPlayer.transform.position.y, war.aBannerZ)), 0f, 1f);
        Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "Wood");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<TombStone>());
        // The host keeps items, leaves no tombstone and keeps Swords at 50, unlike the death
        // outside a war in G3.
        Assert.Equal(50f, Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        // The host's guild is the attacker, so surrendering hands the win to the defender.
        Client.Send("g_war_surrender", p => p.Write(war.id));
        w.Do("wait 0.5");
        war = Client.Wars.First(x => x.id == war.id);
        Assert.True(war.done);
        Assert.Equal(war.defenderId, war.winnerId);
    }

    [Fact]
    public void G2_AllyJoinsTheWarAndAGuildlessPlayerIsHired()
    {
        using var w = new World();
        Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 0;
        var (bob, carl, dave) = (w.Join("Bob"), w.Join("Carl"), w.Join("Dave"));
        w.Guild("Anns", "An"); w.Guild("Bobs", "Bo", bob); w.Guild("Carls", "Ca", carl);
        Client.Send("g_list", p => { });
        w.Do("wait 0.3");
        string Id(string name) => Client.GuildList.First(g => g.name == name).id;
        // Carls becomes an ally when Carl accepts the host's request.
        Client.Send("g_ally_ask", p => p.Write(Id("Carls")));
        w.Do("wait 0.3");
        World.As(carl, "g_ally_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
        w.Do("wait 0.3");
        Assert.Contains(Id("Carls"), Client.MyGuild.allies);
        Client.Send("g_war_declare", p => { p.Write(Id("Bobs")); p.Write(0L); });
        w.Do("wait 0.5");
        var war = Assert.Single(Client.MyWars);
        // Carl's guild joins on the attacking side, and Dave, in no guild, is offered a mercenary
        // place by the host.
        World.As(carl, "g_war_join", p => p.Write(war.id));
        Client.Send("g_war_merc", p => { p.Write(war.id); p.Write("Dave"); });
        w.Do("wait 0.3");
        Assert.Contains(StartTests.Received(dave), m => m.op == "war_merc_invite");
        World.As(dave, "war_merc_answer", p => { p.Write(war.id); p.Write(true); });
        w.Do("wait 0.5");
        war = Client.Wars.First(x => x.id == war.id);
        Assert.Equal(new[] { "Carls" }, war.attackerAllyNames);
        // Side 1 is the attackers, the side that hired him.
        Assert.Contains(war.mercs, m => m.name == "Dave" && m.side == 1);
        // As a mercenary, Dave also counts among the attacker members.
        Assert.Contains(ZNet.UidOf("Dave"), war.attackerMembers);
    }

    [Fact]
    public void G3_PvpModesLockTheToggleAndAPvpDeathOutsideWarCostsTombstoneAndSkill()
    {
        using var w = new World();
        // Mode sets the server's PvP mode, waits 1.2 s, tries the toggle and returns the first
        // reply line, the state that resulted.
        string Mode(string mode, string toggle)
        {
            Client.Send("admin_pvp_mode", p => p.Write(mode));
            w.Do("wait 1.2");
            return w.Do("pvp " + toggle).Split('\n')[0];
        }
        // PvE holds PvP off and PvP holds it on whatever the toggle asks; in Livre the toggle
        // works both ways.
        Assert.Equal("PvP off", Mode("PvE", "on"));
        Assert.Equal("PvP on", Mode("PvP", "off"));
        Assert.Equal("PvP off", Mode("Livre", "off"));
        Assert.Equal("PvP on", w.Do("pvp on").Split('\n')[0]);
        var bob = w.Join("Bob");
        var ann = Player.m_localPlayer;
        w.Do("spawn Wood 5");
        ann.GetSkills().CheatRaiseSkill("Swords", 50f, false);
        // With no war, Bob's body kills the host.
        Hit(ann, Body(w, bob, ann.transform.position + Vector3.right), 100f);
        w.Do("wait 11");
        Assert.NotSame(ann, Player.m_localPlayer);
        // The items go to the tombstone: the inventory is empty, the tombstone holds the 5 wood,
        // and Swords drops below 50.
        Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
        Assert.Equal(5, Assert.Single(UnityEngine.Object.FindObjectsOfType<TombStone>()).m_inventory.CountItems("$item_wood"));
        Assert.True(Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Swords) < 50f);
    }

    /// <summary>The admin starts a hunt for one marked Troll (scale 1.5; the values G4 checks).</summary>
    internal static void TrollHunt() => Client.Send("hunt_start", p =>
        {
            // The arguments follow the order the server reads for hunt_start; G4 checks 1.5 as the
            // scale and 300 as the bank reward.
            p.Write("Troll"); p.Write(0); p.Write(5); p.Write(100L); p.Write(200L); p.Write(1); p.Write(0L);
            p.Write(50); p.Write(25); p.Write(0); p.Write(1.5f); p.Write(300L); p.Write(0f); p.Write(0f); p.Write(0f);
        });

    [Fact]
    public void G4_HuntCreatureIsMarkedAndItsKillPaysTheRewardAndTheLevelModsXp()
    {
        using var w = new World(mods: true);
        TrollHunt();
        w.Do("wait 0.5");
        var troll = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => c.GetHoverName().Contains("Troll"));
        Assert.Contains("[Wanted]", troll.GetHoverName());
        Assert.Equal(1.5f, troll.transform.localScale.x, 3);
        Assert.Equal(900f, troll.GetMaxHealth());
        long bank = ValheimNPCsAPI.Balance();
        // Both mods' XP is read before the kill so the gain can be measured.
        var epic = EpicMMOSystem.LevelSystem.Instance.Exp;
        w.Do("hit Troll 1000");
        w.Do("wait 0.5");
        // The kill pays the 300 reward into the host's bank.
        Assert.Equal(bank + 300, ValheimNPCsAPI.Balance());
        float xp = Valheiman.Api.Grant.Earned[Valheiman.Api.XpKind.Kills];
        // The kill XP granted through the API lies between 100 and 200. It reaches
        // LevelingSystemRevival exactly as a whole number, and EpicMMOSystem within the same
        // range.
        Assert.InRange(xp, 100f, 200f);
        Assert.Equal((long)xp, Player.m_localPlayer.GetComponent<LevelingSystemRevival.PlayerLevelProgression>().m_experience);
        Assert.InRange(EpicMMOSystem.LevelSystem.Instance.Exp - epic, 100, 200);
    }

    /// <summary>A private static member of the server (its lists and timers).</summary>
    internal static object ServerMember(string name, object set = null)
    {
        // Finds the server class by name in the plugin assembly and reads a private static field,
        // or failing that a property of that name; set is written only through a field.
        var t = typeof(Plugin).Assembly.GetType("ValheimNPCs.Server");
        const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        var field = t.GetField(name, f);
        if (set != null) field.SetValue(null, set);
        return field != null ? field.GetValue(null) : t.GetProperty(name, f).GetValue(null);
    }

    [Fact]
    public void WarScoring_BannerAndLeaderKillThenTimeUpPaysBonusAndSplitGivesTitleAndTruce()
    {
        using var w = new World();
        // The host then stands 4 s at the defender banner, past WarBannerSeconds, and WarMinKills
        // of 1 lets the single kill count.
        Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 100; Plugin.WarBannerSeconds.Value = 3; Plugin.WarMinKills.Value = 1;
        var bob = w.Join("Bob");
        var war = Declare(w, bob, 100L);
        // Bob stakes 100 to match the host's 100, making a pot of 200.
        World.As(bob, "g_war_stake", p => { p.Write(war.id); p.Write(100L); });
        w.Do(FormattableString.Invariant($"goto {war.dBannerX} {war.dBannerZ}"));
        // Four seconds at Bob's banner, past the 3 needed, give the attacker its banner points.
        w.Do("wait 4");
        // Bob's body kills the host, the attacking leader, for the defender's leader points.
        Hit(Player.m_localPlayer, Body(w, bob, Player.m_localPlayer.transform.position), 100f);
        w.Do("wait 1");
        war = Client.Wars.First(x => x.id == war.id);
        Assert.Equal((200L, Plugin.WarPtsBanner.Value, Plugin.WarPtsLeader.Value), (war.pot, war.attackerScore, war.defenderScore));
        ((System.Collections.Generic.List<GuildWar>)ServerMember("Wars")).First(x => x.id == war.id).endsAt = 0;
        // With endsAt at 0 the war's time is up, and the 30 s tick ends it.
        w.Do("wait 31");
        war = Client.Wars.First(x => x.id == war.id);
        Assert.True(war.done);
        Assert.Equal(war.attackerId, war.winnerId);
        // 20% of 200 to the winner, the other 160 split 5 x 3.
        Assert.Equal((140L, 60L), (war.attackerGain, war.defenderGain));
        // One kill on one victim makes the win count: the winners carry the title.
        Assert.Equal(Plugin.WarTitle.Value, Client.Tags["Host"].Title);
        // Declaring again on the same guild right after yields no war, because the split leaves a
        // truce.
        Client.Send("g_war_declare", p => { p.Write(war.defenderId); p.Write(0L); });
        w.Do("wait 0.5");
        Assert.Empty(Client.MyWars);
    }

    [Fact]
    public void HuntRules_ValuesClampedRewardSplitByCountEscapeAndAutomaticStart()
    {
        using var w = new World();
        long bank = ValheimNPCsAPI.Balance();
        Client.Send("hunt_start", p =>
        {
            p.Write("Wolf"); p.Write(7); p.Write(-5); p.Write(0L); p.Write(0L); p.Write(3); p.Write(0L);
            p.Write(500); p.Write(0); p.Write(0); p.Write(5f); p.Write(100L); p.Write(0f); p.Write(0f); p.Write(0f);
        });
        w.Do("wait 0.5");
        var hunt = Client.Hunts.Single(h => !h.done);
        // Out-of-range values come back clamped: level 7 is read back as 3 and scale 5 as 2.
        Assert.Equal((3, 3, 100, 2f, -1), (hunt.level, hunt.count, hunt.hp, hunt.scale, hunt.mmoLevel));
        var wolves = UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.GetHoverName().Contains("Wolf")).ToList();
        Assert.Equal(3, wolves.Count);
        // The health follows the clamped level and scale, not the 7 and 5 that were sent.
        Assert.All(wolves, c => Assert.Equal(80f * 3 * 2, c.GetMaxHealth()));
        foreach (var c in wolves) { Hit(c, Player.m_localPlayer, 1000f); w.Do("wait 0.3"); }
        // The reward of 100 is paid once in total across the three kills, not once per wolf.
        Assert.Equal(bank + 100, ValheimNPCsAPI.Balance());
        Assert.True(Client.Hunts.Single(h => h.id == hunt.id).done);

        // With hunts enabled hourly and _nextAutoHunt set to 1, the next tick within the 31 s wait
        // starts an automatic hunt.
        Plugin.HuntAutoHours.Value = 1;
        w.Do("goto -1000 0");   // in the lake: an automatic hunt looks for land
        ServerMember("_nextAutoHunt", 1L);
        w.Do("wait 31");
        hunt = Client.Hunts.Single(h => !h.done);
        // The automatic hunt's creature comes from HuntList.
        Assert.Contains(hunt.prefab, Plugin.HuntList.Value);
        Assert.All(UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith(hunt.prefab)),
            c => Assert.True(ZoneSystem.instance.GetGroundHeight(c.transform.position) > ZoneSystem.instance.m_waterLevel));
        ((System.Collections.Generic.List<Hunt>)ServerMember("Hunts")).First(h => h.id == hunt.id).endsAt = 0;
        // With endsAt at 0 the hunt runs out unkilled, so it is done with no killer name.
        w.Do("wait 31");
        Assert.True(Client.Hunts.Single(h => h.id == hunt.id).done);
        Assert.Equal("", Client.Hunts.Single(h => h.id == hunt.id).killerName);
        // Puts the automatic hunt timer back to 0.
        ServerMember("_nextAutoHunt", 0L);
    }

    [Fact]
    public void WarPrep_NoPvpNoScoreUntilItGoesLive()
    {
        using var w = new World();
        // Fifteen minutes of preparation keep the war from going live during the test.
        Plugin.WarPrepMinutes.Value = 15; Plugin.WarCost.Value = 0;
        var bob = w.Join("Bob");
        var war = Declare(w, bob);
        Assert.False(war.live);
        w.Do(FormattableString.Invariant($"goto {war.zoneX} {war.zoneZ}"));
        w.Do("wait 1.5");
        // Even in the zone, PvP stays off while the war prepares.
        Assert.False(Player.m_localPlayer.IsPVPEnabled());
        var ann = Player.m_localPlayer;
        Hit(ann, Body(w, bob, ann.transform.position), 100f);
        w.Do("wait 0.5");
        // The 100 damage is dropped, so there is no kill and no score.
        Assert.False(ann.IsDead());
        war = Client.Wars.First(x => x.id == war.id);
        Assert.Equal((0, 0), (war.attackerScore, war.defenderScore));
    }

    [Fact]
    public void LevelXp_QuestAndPartyXpReachTheLevelMods()
    {
        using var w = new World(mods: true);
        // The NPC gets a quest that asks for 1 Wood and grants 12345 XP, and the host accepts it.
        QuestTests.Npc(w, "Ferreiro");
        QuestTests.Quests(w, "Ferreiro", "[treino]\nColetar = Wood 1\nXP = 12345\n");
        QuestTests.Accept(w, "Ferreiro", "treino");
        foreach (var l in new[] { "spawn Wood 1", "use Ferreiro", "click treino", "click Turn in", "wait 0.5" }) w.Do(l);
        var leveling = Player.m_localPlayer.GetComponent<LevelingSystemRevival.PlayerLevelProgression>();
        // Quest XP is counted as Combat and reaches both mods in full.
        Assert.Equal(12345f, Valheiman.Api.Grant.Earned[Valheiman.Api.XpKind.Combat]);
        Assert.Equal((12345L, 12345L), (EpicMMOSystem.LevelSystem.Instance.Exp, leveling.m_experience));
        // A party member's kill near the player: half the Troll's 600 health at 50%.
        var bob = w.Join("Bob");
        // Bob joins the host's party and sends a status update, after which his kill counts as a
        // party member's kill near the player.
        Client.Send("p_invite", p => p.Write(ZNet.UidOf("Bob")));
        w.Do("wait 0.5");
        World.As(bob, "p_answer", p => { p.Write(Client.MyId); p.Write(true); });
        World.As(bob, "p_st", p => { foreach (var f in new[] { 25f, 25f, 100f, 100f, 0f, 0f, 0f, 0f }) p.Write(f); });
        w.Do("wait 1");
        // Bob reports killing a Troll with 600 health.
        World.As(bob, "kill", p => { p.Write("Troll"); p.Write(600f); });
        Assert.Contains("150", w.Do("wait 0.5"));
        // Party kill XP counts as Kills and adds 150 on top of the quest XP in both mods.
        Assert.Equal(150f, Valheiman.Api.Grant.Earned[Valheiman.Api.XpKind.Kills]);
        Assert.Equal((12345L + 150, 12345L + 150), (EpicMMOSystem.LevelSystem.Instance.Exp, leveling.m_experience));
    }
}
