using System.IO;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs H1, H2 (the admin panel, F8) and I1 (the HUD) through the start's path.</summary>
public class AdminHudTests
{
    [Fact]
    public void H1_PanelTagsAPlayerAndGivesVip()
    {
        using var w = new World();
        w.Do("key F8");   // it opens on the page it was left at
        Assert.Contains("Admin panel", w.Do("click Players"));
        w.Do("click Host");
        w.Do("type 2 Chief");
        Assert.Contains("Tag saved for Host", w.Do("click Save tag"));
        Assert.Contains("30 days of VIP", w.Do("click +30 days"));
        Assert.Contains("★ [Chief] Host", w.Do("show"));
        Assert.True(Client.MyVipUntil > Client.Now);
    }

    /// <summary>The server takes the panel's ops only from admins: another player's are dropped.</summary>
    [Fact]
    public void H_AdminOpsFromAnotherPlayerAreRefused()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        w.Guild("Jarls", "JR", color: "#00FF00");
        long bobId = ZNet.UidOf("Bob");
        World.As(bob, "admin_set_tag", p => { p.Write(bobId); p.Write("Boss"); p.Write("#FFFFFF"); });
        World.As(bob, "admin_vip", p => { p.Write(bobId); p.Write(30); p.Write(3); });
        World.As(bob, "admin_pvp_mode", p => p.Write("PvE"));
        World.As(bob, "admin_guild_disband", p => p.Write(Client.MyGuild.id));
        w.Do("wait 0.5");
        Client.Send("admin_players", null);
        w.Do("wait 0.5");
        var b = Assert.Single(Client.AdminPlayers, x => x.name == "Bob");
        Assert.True(string.IsNullOrEmpty(b.tag) && b.vipUntil == 0);
        Assert.Equal("Livre", Plugin.PvpMode.Value);
        Assert.Equal("Jarls", Client.MyGuild?.name);
    }

    [Fact]
    public void H2_ServerAndHuntsPages()
    {
        using var w = new World();
        w.Do("key F8");
        w.Do("click Server");
        w.Do("click PvP");
        Assert.Equal("PvP", Plugin.PvpMode.Value);
        w.Do("click Free");
        w.Do("click Hunts");
        Assert.Contains("HUNT! A wanted Troll appeared", w.Do("click Release hunt"));
        Assert.Contains("Troll normal", w.Do("show"));
    }

    /// <summary>NPCs: a placed NPC listed and configured from the list; quests: a quest opened in the editor.</summary>
    [Fact]
    public void H2_NpcsAndQuestsPages()
    {
        using var w = new World();
        NpcTests.Place(w);
        w.Do("wait 1");
        w.Do("key F8");
        Assert.Contains("Villager  Talk only · X 0 Z 2", w.Do("click NPCs"));
        Assert.Contains("Configure NPC: Villager", w.Do("click Configure"));
        w.Do("key Escape");
        w.Do("click Quests");
        Assert.Contains("Quest Editor", w.Do("click Edit"));
    }

    /// <summary>Guilds and wars: a war between two players' guilds cancelled, a guild disbanded (two clicks each).</summary>
    [Fact]
    public void H2_GuildsAndWarsPage()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        Plugin.WarCost.Value = 0;
        w.Guild("Jarls", "JR", color: "#00FF00");
        w.Guild("Vikings", "VK", bob);
        World.As(bob, "g_war_declare", p => { p.Write(Client.MyGuild.id); p.Write(0L); });
        w.Do("wait 0.5");
        w.Do("key F8");
        Assert.Contains("Vikings 0 x 0 Jarls", w.Do("click Guilds and wars"));
        Assert.Contains("[VK] Vikings", w.Do("show"));
        w.Do("click Cancel war");
        Assert.Contains("Wars running (0)", w.Do("click Confirm"));
        w.Do("click Disband");
        Assert.Contains("Guilds (1)", w.Do("click Confirm"));
    }

    /// <summary>The clock under the minimap and the explored share sent to the server (saved with the player); the mail
    /// icon is D4's test, the party frames E3's.</summary>
    [Fact]
    public void I1_ClockAndExplore()
    {
        using var w = new World();
        Assert.Contains("Day 1 · 06:", w.Do("show"));
        w.Do("goto 500 500");
        w.Do("wait 21");
        w.Dispose();
        Assert.Matches("\"explored\": [1-9]", File.ReadAllText(Path.Combine(w.Dir, "jogadores.json")));
    }

    /// <summary>Another player's nameplate (the game's enemy HUD) carries his tag, set on lines at the bottom; an admin
    /// in debug mode sees his own too.</summary>
    [Fact]
    public void I1_Nameplates()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        var z = ZDOMan.instance.CreateNewZDO(Player.m_localPlayer.transform.position + UnityEngine.Vector3.right * 2f, "Player".GetStableHashCode());
        z.SetOwner(bob.m_uid); z.Set(ZDOVars.s_playerID, bob.m_uid); z.Set(ZDOVars.s_playerName, "Bob");
        Client.Send("admin_set_tag", p => { p.Write(ZNet.UidOf("Bob")); p.Write("Knight"); p.Write("#FFFFFF"); });
        Assert.Contains("# EnemyHud\n  [Knight]\n  Bob", w.Do("wait 0.5"));
        Assert.Equal(TMPro.TextAlignmentOptions.Bottom, EnemyHud.instance.m_hudRoot.GetComponentInChildren<TMPro.TMP_Text>().alignment);
        w.Do("/devcommands");
        Assert.Contains("  Host\n", w.Do("/debugmode"));
        Assert.DoesNotContain("  Host\n", w.Do("/debugmode") + w.Do("show"));
        w.Do("/devcommands");   // cheats off again for the tests after this one
    }
}
