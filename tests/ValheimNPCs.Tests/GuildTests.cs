using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs E1, E2 (JOBS.md): guilds and their crest, and the guild rules the server rests on.</summary>
public class GuildTests
{
    [Fact]
    public void Can_LeaderPassesRanksNeedTheirBitsOthersNot()
    {
        var g = new GuildData();
        GuildRules.Normalize(g);
        Assert.Equal(4, g.rankPerms.Count);
        g.rankPerms[1] = GuildRights.Invite;
        Assert.True(GuildRules.Can(g, new GuildMember { rank = 3 }, GuildRights.DeclareWar));
        Assert.True(GuildRules.Can(g, new GuildMember { rank = 1 }, GuildRights.Invite));
        Assert.False(GuildRules.Can(g, new GuildMember { rank = 1 }, GuildRights.Invite | GuildRanks.ManageQuests));
        Assert.False(GuildRules.Can(g, null, GuildRights.Invite));
        Assert.False(GuildRules.Can(null, new GuildMember { rank = 3 }, GuildRights.Invite));
    }

    [Fact]
    public void E1_CreateInviteAnswerPromote()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        w.Guild("Vikings", "VK");
        Assert.Equal("Vikings", Client.MyGuild?.name);
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.5");
        World.As(bob, "g_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
        w.Do("wait 0.5");
        Assert.Equal(0, Client.MyGuild.Member(ZNet.UidOf("Bob"))?.rank);
        Client.Send("g_rank", p => { p.Write(ZNet.UidOf("Bob")); p.Write(2); });
        w.Do("wait 0.5");
        Assert.Equal(2, Client.MyGuild.Member(ZNet.UidOf("Bob")).rank);
    }

    /// <summary>E2: the leader's crest is painted on a member's guild cape, on the mirrored cloth.</summary>
    [Fact]
    public void E2_CrestPaintedOnTheGuildCape()
    {
        using var w = new World();
        Plugin.GuildCapeCost.Value = 0;
        w.Guild("Capes", "CP");
        Client.Send("g_crest", p => p.Write("1030A0;plain;D4AF37;;D4AF37"));
        Client.Send("g_cape_buy", p => p.Write(0L));
        w.Do("spawn Coins 100"); w.Do("spawn CapeLinen"); w.Do("equip CapeLinen");
        Looks.Buy(Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_equipped), Looks.GuildCape);
        w.Do("wait 1");
        var shown = Traverse.Create(Player.m_localPlayer.GetComponent<VisEquipment>()).Field("m_shoulderItemInstances").GetValue<List<GameObject>>();
        var mark = shown.Single().GetComponent<CrestMark>();
        // The crest is baked on a worker thread while frames run: give it real time.
        for (int i = 0; i < 100 && mark.Texture == null; i++) { System.Threading.Thread.Sleep(100); w.Do("wait 0.1"); }
        Assert.Equal(GuildCapeMirror.Prefix + "CapeLinen_cloth", mark.Cloth.sharedMesh.name);
        var tex = (Texture2D)mark.Cloth.sharedMaterial.GetTexture("_MainTex");
        Assert.Equal(new Color32(0x10, 0x30, 0xA0, 255), tex.GetPixels32()[512 * tex.width + 512]);
    }

    /// <summary>E2: the leader makes the crest in the editor and unlocks the banner; the guild banner piece on the hammer
    /// is placed and shows the crest.</summary>
    [Fact]
    public void E2_GuildBannerPlacedWithTheCrest()
    {
        using var w = new World();
        Plugin.GuildBannerCost.Value = 0;
        w.Guild("Flags", "FL");
        // The crest editor: the background colour typed in its field, saved.
        w.Do("key O");
        var field = System.Text.RegularExpressions.Regex.Match(w.Do("click Crest"), @"\{(\d+): #7A1E14\}").Groups[1].Value;
        w.Do("type " + field + " #20A040");
        Assert.Contains("Crest saved!", w.Do("click Save crest"));
        w.Do("key O");
        w.Do("spawn Hammer"); w.Do("equip Hammer");
        Assert.Equal("not placed", w.Do("place ValheimNPCs_GuildBanner").Trim());
        Client.Send("g_banner_buy");
        w.Do("wait 0.5");
        Assert.DoesNotContain("not placed", w.Do("place ValheimNPCs_GuildBanner"));
        w.Do("wait 1.5");
        var banner = Object.FindObjectsOfType<GuildBanner>().Single();
        Assert.Equal(Client.MyGuild.id, banner.GetComponent<ZNetView>().GetZDO().GetString(GuildBanner.ZdoGuild, ""));
        var cloth = banner.GetComponentsInChildren<CrestCloth>().First().GetComponent<Renderer>();
        for (int i = 0; i < 100 && banner.GetComponent<CrestMark>()?.Crest == null; i++) { System.Threading.Thread.Sleep(100); w.Do("wait 0.1"); }
        var tex = (Texture2D)cloth.sharedMaterial.GetTexture("_MainTex");
        Assert.Equal(new Color32(0x20, 0xA0, 0x40, 255), (Color32)tex.GetPixel(tex.width / 2, tex.height / 2));
    }

    [Fact]
    public void Crest_ParseWriteAndValid()
    {
        // Written back the same; old symbol ids come out in their new form; the size is always written.
        Assert.Equal("1030A0;cross;D4AF37;wolf_head;FFFFFF;80", Crest.Write(Crest.Parse("1030A0;cross;D4AF37;wolf_head;FFFFFF;80")));
        Assert.Equal("7A1E14;plain;D4AF37;wolf_head;D4AF37;72", Crest.Write(Crest.Parse("7A1E14;plain;D4AF37;wolf;D4AF37")));
        // Parse falls back: nothing gives the default, a bad colour or pattern the built-in ones, the size is clamped.
        Assert.Equal(Crest.Write(Crest.Parse(Crest.Default)), Crest.Write(Crest.Parse(null)));
        var d = Crest.Parse("zz;nope;D4AF37;;D4AF37;500");
        Assert.Equal("plain", d.Pattern);
        Assert.Equal(new Color(0.48f, 0.12f, 0.08f), d.Bg);
        Assert.Equal(Crest.MaxSize, d.Size);
        Assert.True(Crest.Valid(Crest.Default));
        Assert.True(Crest.Valid("7A1E14;plain;D4AF37;wolf;D4AF37;40"));
        foreach (var bad in new[] { null, "7A1E14;plain;D4AF37;;", "7A1E1;plain;D4AF37;;D4AF37", "7A1E14;nope;D4AF37;;D4AF37",
            "7A1E14;plain;D4AF37;nothing;D4AF37", "7A1E14;plain;D4AF37;;D4AF37;96", "7A1E14;plain;D4AF37;;D4AF37;;" })
            Assert.False(Crest.Valid(bad), bad);
    }

    static string LastMsg(World w, ZNetPeer peer) { w.Do("wait 0.3"); return StartTests.Received(peer).LastOrDefault(m => m.op == "msg").key; }

    /// <summary>The server's guild rules: names, tags, one guild each, rank rights, the leader staying, size and recruiting.</summary>
    [Fact]
    public void GuildServer_RefusesNamesRightsLeaderLeavingFullAndClosed()
    {
        using var w = new World();
        Plugin.GuildCost.Value = 0; Plugin.GuildMembersBase.Value = 2;
        void Create(ZNetPeer p, string name, string tag) => World.As(p, "g_create", k => { k.Write(name); k.Write(tag); k.Write("#FF0000"); k.Write(0L); });
        ZNetPeer bob = w.Join("Bob"), carl = w.Join("Carl"), dave = w.Join("Dave");
        Create(bob, "ab", "");
        Assert.Equal("msg_g_bad_name", LastMsg(w, bob));
        Create(bob, "Vikings", "VK");
        Assert.Equal("msg_g_created", LastMsg(w, bob));
        Create(carl, "VIKINGS", "");
        Assert.Equal("msg_g_name_taken", LastMsg(w, carl));
        Create(carl, "Others", "vk");
        Assert.Equal("msg_g_name_taken", LastMsg(w, carl));
        Create(bob, "Second", "");
        Assert.Equal("msg_g_already", LastMsg(w, bob));
        Client.Send("g_list");
        w.Do("wait 0.3");
        var id = Client.GuildList.Single(g => g.name == "Vikings").id;
        World.As(bob, "g_invite", k => { k.Write("Carl"); k.Write(false); });
        World.As(carl, "g_answer", k => { k.Write(id); k.Write(true); });
        // A recruit may not invite; the leader may not leave while others stay; the guild is full at 2.
        World.As(carl, "g_invite", k => { k.Write("Dave"); k.Write(false); });
        Assert.Equal("msg_g_no_perm", LastMsg(w, carl));
        World.As(bob, "g_leave", k => { });
        Assert.Equal("msg_g_leader_leave", LastMsg(w, bob));
        World.As(dave, "g_apply", k => { k.Write(id); k.Write("hi"); });
        Assert.Equal("msg_g_full", LastMsg(w, dave));
        Plugin.GuildMembersBase.Value = 10;
        World.As(bob, "g_info", k => { k.Write(""); k.Write("VK"); k.Write("#FF0000"); k.Write(false); });
        World.As(dave, "g_apply", k => { k.Write(id); k.Write("hi"); });
        Assert.Equal("msg_g_not_recruiting", LastMsg(w, dave));
    }

    /// <summary>E1 in the guild window (O): an application answered, motd and tag, a rank's permission, a kick,
    /// an invite cancelled, and the leader disbanding.</summary>
    [Fact]
    public void E1_WindowApplicationInfoPermsKickCancelDisband()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        w.Guild("Window", "WN");
        World.As(bob, "g_apply", p => { p.Write(Client.MyGuild.id); p.Write("let me in"); });
        w.Do("wait 0.5");
        // The window opens on the tab it was left on (kept while the game runs): the members tab holds the applications.
        w.Do("key O"); w.Do("click Members");
        Assert.Contains("\"let me in\"", w.Do("show"));
        w.Do("click Accept");
        Assert.NotNull(Client.MyGuild.Member(ZNet.UidOf("Bob")));
        Client.Send("g_info", p => { p.Write("Welcome"); p.Write("WIN"); p.Write("#00FF00"); p.Write(true); });
        w.Do("wait 0.5");
        Assert.Equal(("Welcome", "WIN"), (Client.MyGuild.motd, Client.MyGuild.tag));
        w.Do("click Ranks");
        Assert.Equal(0, Client.MyGuild.rankPerms[2] & GuildRights.Withdraw);
        w.Do("click ✖ Withdraw from bank");
        Assert.NotEqual(0, Client.MyGuild.rankPerms[2] & GuildRights.Withdraw);
        w.Do("click Members");
        w.Do("click Kick");
        w.Do("click Confirm");
        Assert.Null(Client.MyGuild.Member(ZNet.UidOf("Bob")));
        Assert.Contains(("msg", "msg_g_kicked"), StartTests.Received(bob));
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.5");
        w.Do("click Cancel");
        Assert.Empty(Client.MyGuild.invites);
        w.Do("click Settings");
        w.Do("click Disband guild");
        Assert.Contains("You're not in a guild.", w.Do("click Confirm"));
    }
}
