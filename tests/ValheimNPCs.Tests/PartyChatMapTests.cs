using System.Linq;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs E3 (party), E4 (chat) and E5 (map) through the start's path, with Bob as a second player's peer.</summary>
public class PartyChatMapTests
{
    /// <summary>Bob's health, stamina and place, as his client reports them (he stands beside the host).</summary>
    static void Vitals(ZNetPeer bob) => World.As(bob, "p_st", p =>
    {
        var at = Player.m_localPlayer.transform.position;
        p.Write(30f); p.Write(50f); p.Write(10f); p.Write(20f); p.Write(at.x + 2f); p.Write(at.y); p.Write(at.z); p.Write(0f);
    });

    [Fact]
    public void E3_PartyWindowInviteAnswerHudKillXpLeadKick()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        w.Do("key P");
        Assert.Contains("Invite sent to Bob", w.Do("click Invite"));
        Assert.Contains(StartTests.Received(bob), m => m.op == "p_invite");
        World.As(bob, "p_answer", p => { p.Write(Client.MyId); p.Write(true); });
        Vitals(bob);
        w.Do("wait 1");
        Assert.Contains("30 / 50", w.Do("show").Split("# ValheimNPCs_PartyHud")[1]);
        // A kill near Bob shares XP with him.
        w.Do("spawn Boar");
        w.Do("hit Boar 1000");
        Assert.Contains(StartTests.Received(bob), m => m.op == "party_xp");
        w.Do("click Make leader");
        Assert.Equal(ZNet.UidOf("Bob"), Client.PartyLeader);
        World.As(bob, "p_kick", p => p.Write(Client.MyId));
        w.Do("wait 0.5");
        Assert.False(Client.InParty);
    }

    [Fact]
    public void E4_ChatCommandsChannelKeyAndDecoratedNames()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        Assert.Contains("/gl [text] - Global chat", w.Do("key Return"));
        Assert.Contains("You're not in a guild.", w.Do("/g hi"));
        w.Guild("Chatters", "CH");
        Assert.Contains("[To Bob]: psst", w.Do("/pm Bob psst"));
        Assert.Contains(StartTests.Received(bob), m => m.op == "pm_in");
        World.As(bob, "pm", p => p.Write("Host back"));
        w.Do("wait 0.5");
        Assert.Contains("[To Bob]: again", w.Do("/r again"));
        // The channel key cycles Say > Whisper > Party > Guild; a plain line then goes to the guild.
        w.Do("key Return");
        w.Do("key Tab"); w.Do("key Tab");
        Assert.Contains("[Guild]", w.Do("key Tab"));
        Assert.Contains("[CH] Host: for the guild", w.Do("for the guild"));
        Assert.Contains("[Global] [CH] Host: hello all", w.Do("/gl hello all"));
        Assert.Contains(StartTests.Received(bob), m => m.op == "chat_global");
        // Global, then round to Say again (the channel stays chosen for the next chats).
        w.Do("key Return"); w.Do("key Tab");
        Assert.Contains("[Normal]", w.Do("key Tab"));
    }

    [Fact]
    public void E5_GuildMemberOnTheMapAndPings()
    {
        using var w = new World();
        var bob = w.Join("Bob");
        w.Guild("Mappers", "MP");
        Client.Send("g_invite", p => { p.Write("Bob"); p.Write(false); });
        w.Do("wait 0.5");
        World.As(bob, "g_answer", p => { p.Write(Client.MyGuild.id); p.Write(true); });
        World.As(bob, "g_pos", p => { p.Write(300f); p.Write(30f); p.Write(-200f); p.Write(90f); });
        w.Do("wait 3.5");
        // Bob has no character here (a peer only): his pin is the plug-in's, from the positions the guild shares.
        Assert.Contains("# Minimap\n  Bob", w.Do("key M"));
        w.Do("point 300 -200");
        Assert.Contains("pinged the map (361 m away)", w.Do("key LeftControl+Mouse2"));
        Assert.Contains(StartTests.Received(bob), m => m.op == "ping");
        w.Do("wait 1.5");
        Assert.Contains("You're not in a party.", w.Do("key LeftAlt+Mouse2"));
    }

    /// <summary>The party's rules on the server: its size, only the leader invites, the lead passes on, two make a party.</summary>
    [Fact]
    public void PartyRules_SizeLeaderInvitesLeadPassesOnAndTwoMakeAParty()
    {
        using var w = new World();
        Plugin.PartyMax.Value = 3;
        ZNetPeer bob = w.Join("Bob"), carl = w.Join("Carl"), dave = w.Join("Dave");
        foreach (var p in new[] { bob, carl })
        {
            Client.Send("p_invite", k => k.Write(ZNet.UidOf(p.m_playerName)));
            w.Do("wait 0.3");
            World.As(p, "p_answer", k => { k.Write(Client.MyId); k.Write(true); });
            w.Do("wait 0.3");
        }
        Client.Send("p_invite", k => k.Write(ZNet.UidOf("Dave")));
        Assert.Contains("The party is full.", w.Do("wait 0.3"));
        World.As(bob, "p_invite", k => k.Write(ZNet.UidOf("Dave")));
        w.Do("wait 0.3");
        Assert.Contains(("msg", "msg_p_not_leader"), StartTests.Received(bob));
        // The leader leaves: the first member online leads; then one left alone ends the party.
        Client.Send("p_leave");
        w.Do("wait 0.3");
        Assert.Contains(("msg", "msg_p_new_leader"), StartTests.Received(carl));
        World.As(carl, "p_leave", k => { });
        w.Do("wait 0.3");
        Assert.Contains(("msg", "msg_p_disbanded"), StartTests.Received(bob));
    }
}
