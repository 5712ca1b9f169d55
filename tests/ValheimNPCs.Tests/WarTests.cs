using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs G1-G4 (JOBS.md): guild wars, alliances and mercenaries, PvP modes, hunts and the levelling mods' XP.</summary>
public class WarTests
{
    /// <summary>An op from a second player's peer, as its client sends it.</summary>
    static void Op(ZNetPeer peer, string op, Action<ZPackage> args)
    {
        var p = new ZPackage();
        p.Write(op); p.Write(ZNet.UidOf(peer.m_playerName)); p.Write(peer.m_playerName);
        args(p);
        peer.RemoteInvoke(ZNet.GetUID(), Net.RpcC2S, p);
    }

    static ZNetPeer Join(World w, string name)
    {
        var peer = ZNet.instance.AddPeer(name);
        StartTests.Send(peer, "hello", Plugin.ModVersion);
        w.Do("wait 0.3");
        return peer;
    }

    static void Guild(World w, ZNetPeer peer, string name)
    {
        Action<ZPackage> a = p => { p.Write(name); p.Write(name.Substring(0, 2)); p.Write("#FF0000"); p.Write(0L); };
        if (peer == null) Client.Send("g_create", a); else Op(peer, "g_create", a);
        w.Do("wait 0.3");
    }

    /// <summary>The second player's character in this process (its ZDO is owned by its peer), with PvP on.</summary>
    static Player Body(World w, ZNetPeer peer, Vector3 at)
    {
        var z = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        z.SetOwner(peer.m_uid); z.Set(ZDOVars.s_playerID, peer.m_uid); z.Set(ZDOVars.s_playerName, peer.m_playerName); z.Set("pvp", true);
        peer.m_characterID = z.m_uid;
        w.Do("wait 0.1");
        return ZNetScene.instance.FindInstance(z).GetComponent<Player>();
    }

    static void Hit(Character target, Character attacker, float damage)
    {
        var hit = new HitData(); hit.m_damage.m_slash = damage; hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    [Fact]
    public void G1_WarKillScoredAtTheBannerWithoutLossThenSurrenderGivesThePot()
    {
        using var w = new World();
        (int cost, int prep, int stake) = (Plugin.GuildCost.Value, Plugin.WarPrepMinutes.Value, Plugin.WarCost.Value);
        Plugin.GuildCost.Value = 0; Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 0;
        try
        {
            var bob = Join(w, "Bob");
            Guild(w, null, "Anns"); Guild(w, bob, "Bobs");
            Client.Send("g_list", p => { });
            w.Do("wait 0.3");
            var bobs = Client.GuildList.First(g => g.name == "Bobs");
            Client.Send("g_war_declare", p => { p.Write(bobs.id); p.Write(0L); });
            w.Do("wait 2");
            var war = Assert.Single(Client.MyWars);
            Assert.True(war.live);
            w.Do(FormattableString.Invariant($"goto {war.zoneX} {war.zoneZ}"));
            var bobBody = Body(w, bob, Player.m_localPlayer.transform.position + Vector3.right);
            w.Do("spawn Wood 5");
            w.Do("wait 1.5");
            Assert.True(Player.m_localPlayer.IsPVPEnabled());
            var ann = Player.m_localPlayer;
            Hit(ann, bobBody, 100f);
            w.Do("wait 1");
            war = Client.Wars.First(x => x.id == war.id);
            Assert.Equal(1, war.defenderKills);
            Assert.True(war.defenderScore > 0);
            w.Do("wait 11");
            Assert.NotSame(ann, Player.m_localPlayer);
            Assert.InRange(Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(war.aBannerX, Player.m_localPlayer.transform.position.y, war.aBannerZ)), 0f, 1f);
            Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "Wood");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<TombStone>());
            Client.Send("g_war_surrender", p => p.Write(war.id));
            w.Do("wait 0.5");
            war = Client.Wars.First(x => x.id == war.id);
            Assert.True(war.done);
            Assert.Equal(bobs.id, war.winnerId);
        }
        finally { Plugin.GuildCost.Value = cost; Plugin.WarPrepMinutes.Value = prep; Plugin.WarCost.Value = stake; }
    }

    [Fact]
    public void G2_AllyJoinsTheWarAndAGuildlessPlayerIsHired()
    {
        using var w = new World();
        (int cost, int prep, int stake) = (Plugin.GuildCost.Value, Plugin.WarPrepMinutes.Value, Plugin.WarCost.Value);
        Plugin.GuildCost.Value = 0; Plugin.WarPrepMinutes.Value = 0; Plugin.WarCost.Value = 0;
        try
        {
            var (bob, carl, dave) = (Join(w, "Bob"), Join(w, "Carl"), Join(w, "Dave"));
            Guild(w, null, "Anns"); Guild(w, bob, "Bobs"); Guild(w, carl, "Carls");
            Client.Send("g_list", p => { });
            w.Do("wait 0.3");
            string Id(string name) => Client.GuildList.First(g => g.name == name).id;
            Client.Send("g_ally_ask", p => p.Write(Id("Carls")));
            w.Do("wait 0.3");
            Op(carl, "g_ally_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
            w.Do("wait 0.3");
            Assert.Contains(Id("Carls"), Client.MyGuild.allies);
            Client.Send("g_war_declare", p => { p.Write(Id("Bobs")); p.Write(0L); });
            w.Do("wait 0.5");
            var war = Assert.Single(Client.MyWars);
            Op(carl, "g_war_join", p => p.Write(war.id));
            Client.Send("g_war_merc", p => { p.Write(war.id); p.Write("Dave"); });
            w.Do("wait 0.3");
            Assert.Contains(StartTests.Received(dave), m => m.op == "war_merc_invite");
            Op(dave, "war_merc_answer", p => { p.Write(war.id); p.Write(true); });
            w.Do("wait 0.5");
            war = Client.Wars.First(x => x.id == war.id);
            Assert.Equal(new[] { "Carls" }, war.attackerAllyNames);
            Assert.Contains(war.mercs, m => m.name == "Dave" && m.side == 1);
            Assert.Contains(ZNet.UidOf("Dave"), war.attackerMembers);
        }
        finally { Plugin.GuildCost.Value = cost; Plugin.WarPrepMinutes.Value = prep; Plugin.WarCost.Value = stake; }
    }

    [Fact]
    public void G3_PvpModesLockTheToggleAndAPvpDeathOutsideWarLeavesATombstone()
    {
        using var w = new World();
        string Mode(string mode, string toggle)
        {
            Client.Send("admin_pvp_mode", p => p.Write(mode));
            w.Do("wait 1.2");
            return w.Do("pvp " + toggle).Split('\n')[0];
        }
        try
        {
            Assert.Equal("PvP off", Mode("PvE", "on"));
            Assert.Equal("PvP on", Mode("PvP", "off"));
            Assert.Equal("PvP off", Mode("Livre", "off"));
            Assert.Equal("PvP on", w.Do("pvp on").Split('\n')[0]);
        }
        finally { Plugin.PvpMode.Value = "Livre"; }
        var bob = Join(w, "Bob");
        var ann = Player.m_localPlayer;
        w.Do("spawn Wood 5");
        Hit(ann, Body(w, bob, ann.transform.position + Vector3.right), 100f);
        w.Do("wait 11");
        Assert.NotSame(ann, Player.m_localPlayer);
        Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
        Assert.Equal(5, Assert.Single(UnityEngine.Object.FindObjectsOfType<TombStone>()).m_inventory.CountItems("$item_wood"));
    }

    [Fact]
    public void G4_HuntCreatureIsMarkedAndItsKillPaysTheRewardAndTheLevelModsXp()
    {
        using var w = new World(mods: true);
        Client.Send("hunt_start", p =>
        {
            p.Write("Troll"); p.Write(0); p.Write(5); p.Write(100L); p.Write(200L); p.Write(1); p.Write(0L);
            p.Write(50); p.Write(25); p.Write(0); p.Write(1.5f); p.Write(300L); p.Write(0f); p.Write(0f); p.Write(0f);
        });
        w.Do("wait 0.5");
        var troll = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => c.GetHoverName().Contains("Troll"));
        Assert.Contains("[Wanted]", troll.GetHoverName());
        Assert.Equal(1.5f, troll.transform.localScale.x, 3);
        Assert.Equal(900f, troll.GetMaxHealth());
        long bank = ValheimNPCsAPI.Balance();
        var epic = EpicMMOSystem.LevelSystem.Instance.Exp;
        w.Do("hit Troll 1000");
        w.Do("wait 0.5");
        Assert.Equal(bank + 300, ValheimNPCsAPI.Balance());
        float xp = Valheiman.Api.Grant.Earned[Valheiman.Api.XpKind.Kills];
        Assert.InRange(xp, 100f, 200f);
        Assert.Equal((long)xp, Player.m_localPlayer.GetComponent<LevelingSystemRevival.PlayerLevelProgression>().m_experience);
        Assert.InRange(EpicMMOSystem.LevelSystem.Instance.Exp - epic, 100, 200);
    }
}
