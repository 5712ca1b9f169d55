using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ValheimNPCs.Tests;

/// <summary>Jobs A1-A5 (JOBS.md): the plug-in loads, its settings reload, the language, the handshake, the saved world.</summary>
public class StartTests
{
    /// <summary>The ops the server sent to a second player's peer (op and first string).</summary>
    internal static List<(string op, string key)> Received(ZNetPeer peer) =>
        peer.RemoteReceived().Where(d => d.MethodName == Net.RpcS2C).Select(d =>
        {
            var p = d.m_parameters.ReadPackage();
            var op = p.ReadString();
            return (op, op == "msg" ? p.ReadString() : "");
        }).ToList();

    internal static void Send(ZNetPeer peer, string op, params string[] args)
    {
        var p = new ZPackage();
        p.Write(op); p.Write(ZNet.UidOf(peer.m_playerName)); p.Write(peer.m_playerName);
        foreach (var a in args) p.Write(a);
        peer.RemoteInvoke(ZNet.GetUID(), Net.RpcC2S, p);
    }

    [Fact]
    public void A1_LoadsWritesSettingsAndTranslationsAndAppliesEveryPatch()
    {
        using var w = new World();
        Assert.Contains("MaxMissoesAtivas = 5", File.ReadAllText(Path.Combine(Plugin.Folder, "ValheimNPCs.cfg")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Plugin.Folder, "translations")));
        // Every patch class of the plug-in is applied to its target (none skipped by Prepare), but
        // the one on the levelling mod, which is loaded only with --mods.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == Plugin.ModGUID).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any() && t.Name != "HuntLevelingXpPatch").ToList();
        Assert.NotEmpty(classes);
        Assert.Empty(classes.Where(t => !applied.Contains(t)).Select(t => t.FullName));
    }

    [Fact]
    public void A2_EditedSettingsReloadClampedAndListsFallBack()
    {
        using var w = new World();
        var cfg = Path.Combine(Plugin.Folder, "ValheimNPCs.cfg");
        var text = File.ReadAllText(cfg).Replace("MaxMissoesAtivas = 5", "MaxMissoesAtivas = 99").Replace("ModoPvP = Livre", "ModoPvP = pvp")
            .Replace("MaxAnuncios = 10", "MaxAnuncios = 12");
        File.WriteAllText(cfg, text);
        w.Do("wait 2.5");
        Assert.Equal(12, Plugin.MaxListings.Value);
        Assert.Equal(50, Plugin.MaxActiveQuests.Value);
        Assert.Equal("Livre", Plugin.PvpMode.Value);
    }

    /// <summary>On a dedicated server the admins are the names in the save folder's adminlist.txt.</summary>
    [Fact]
    public void A4_DedicatedServerAdminsComeFromTheAdminList()
    {
        Directory.CreateDirectory(Path.Combine(World.Data, "save"));
        File.WriteAllText(Path.Combine(World.Data, "save", "adminlist.txt"), "Bob\n");
        try
        {
            using var w = new World(dedicated: true);
            bool AdminAnswer(string name)
            {
                var hello = w.Join(name).RemoteReceived().Where(d => d.MethodName == Net.RpcS2C).Select(d => d.m_parameters.ReadPackage())
                    .First(p => p.ReadString() == "hello");
                return hello.ReadBool();
            }
            Assert.True(AdminAnswer("Bob"));
            Assert.False(AdminAnswer("Carl"));
        }
        finally { File.Delete(Path.Combine(World.Data, "save", "adminlist.txt")); }
    }

    [Fact]
    public void A4_HandshakeAnswersTheStateAndRefusesAnotherVersion()
    {
        using var w = new World();
        Assert.True(Client.Ready);
        Assert.True(Client.IsAdmin);
        Assert.NotEmpty(Client.Quests);
        var bob = w.Join("Bob");
        var got = Received(bob);
        Assert.Contains(got, m => m.op == "hello");
        Assert.Contains(got, m => m.op == "state");
        Send(bob, "hello", "0.0.1");
        w.Do("wait 0.5");
        Assert.Contains(("msg", "msg_version"), Received(bob));
    }

    /// <summary>Texts follow the game's language, and a translation file's edited line is what the player reads.</summary>
    [Fact]
    public void A3_TextsFollowTheLanguageAndTheEditedFile()
    {
        using var w = new World();
        string file = Path.Combine(Plugin.Folder, "translations", "Portuguese_Brazilian.txt");
        string text = File.ReadAllText(file);
        File.WriteAllText(file, text.Replace("msg_no_guild = Você não está numa guilda.", "msg_no_guild = Sem guilda, amigo."));
        try
        {
            Localization.instance.SetLanguage("Portuguese_Brazilian");
            Assert.Contains("Sem guilda, amigo.", w.Do("/g oi"));
        }
        finally { File.WriteAllText(file, text); }
    }

    /// <summary>The world's state is saved under mundos/&lt;world&gt;/ when the world is left, and read again on its next start.</summary>
    [Fact]
    public void A5_StateSavedOnLeavingAndLoadedOnTheNextStart()
    {
        string name;
        using (var w = new World())
        {
            name = w.Name;
            w.Guild("Keepers", "KP");
        }
        Assert.Contains("Keepers", File.ReadAllText(Path.Combine(Plugin.Folder, "mundos", name, "guildas.json")));
        using (var w = new World(name))
            Assert.Equal("Keepers", Client.MyGuild?.name);
    }
}
