using System.Linq;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>The guild rules the server rests on, the auction's categories, and a guild job through the server.</summary>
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
    public void ItemCategories_MatchByTypeSkillAndFood()
    {
        using var w = new World();
        Assert.True(ItemCategories.Matches("AxeFlint", "weapons", ""));
        Assert.False(ItemCategories.Matches("AxeFlint", "armor", ""));
        Assert.True(ItemCategories.Matches("CookedMeat", "food", ""));
        Assert.True(ItemCategories.Matches("Wood", "", ""));
        Assert.True(ItemCategories.Matches("CapeLinen", "armor", ItemCategories.Subs["armor"].First(s => s.Contains("cape"))));
    }

    [Fact]
    public void E1_CreateInviteAnswerPromote()
    {
        using var w = new World();
        Plugin.GuildCost.Value = 0;
        var bob = ZNet.instance.AddPeer("Bob");
        StartTests.Send(bob, "hello", Plugin.ModVersion);
        Client.Send("g_create", p => { p.Write("Vikings"); p.Write("VK"); p.Write("#FF0000"); p.Write(0L); });
        w.Do("wait 0.5");
        Assert.Equal("Vikings", Client.MyGuild?.name);
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.5");
        var answer = new ZPackage();
        answer.Write("g_answer"); answer.Write(ZNet.UidOf("Bob")); answer.Write("Bob"); answer.Write(Client.MyGuild.id); answer.Write(true);
        bob.RemoteInvoke(ZNet.GetUID(), Net.RpcC2S, answer);
        w.Do("wait 0.5");
        Assert.Equal(0, Client.MyGuild.Member(ZNet.UidOf("Bob"))?.rank);
        Client.Send("g_rank", p => { p.Write(ZNet.UidOf("Bob")); p.Write(2); });
        w.Do("wait 0.5");
        Assert.Equal(2, Client.MyGuild.Member(ZNet.UidOf("Bob")).rank);
        Plugin.GuildCost.Value = 500;
    }
}
