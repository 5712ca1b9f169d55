using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimNPCs.Tests;

/// <summary>The start's path in-process: the plug-in loaded by the Chainloader, a listen server with a
/// local host player, typed lines through GameHost; leaving goes through the game's shutdown path.</summary>
public sealed class World : IDisposable
{
    // Plugin.Folder is read once per process, so every test shares one data folder and gets its own world.
    internal static readonly string Data = Path.Combine(Path.GetTempPath(), "vnpc-tests-" + Environment.ProcessId);
    internal readonly string Name;
    internal string Dir => Path.Combine(Plugin.Folder, "mundos", Name);

    public World(string name = null, bool dedicated = false, bool mods = false)
    {
        Name = name ?? "w" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Paths.SetRoot(Data);
        Engine.Reset();
        Chainloader.Reset();
        Application.isBatchMode = dedicated;
        // The mods' assembly is in the process either way (the plug-in's patches look its types up once, in
        // whichever test runs first); their plug-ins load only with mods.
        var modsAssembly = System.Reflection.Assembly.Load("ValheimMods");
        if (mods) Chainloader.LoadPlugins(modsAssembly);
        // As in a fresh process: the server hooks the new plug-in's .cfg for "settings changed" (it hooks once per process).
        typeof(Server).GetField("_settingsHooked", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
        Chainloader.LoadPlugin(typeof(Plugin));
        GameHost.Start(new GameHost.Options { World = Name, Data = Data, Port = 0, Dedicated = dedicated });
    }

    internal string Do(string line) => GameHost.Do(line);

    /// <summary>A second player's request, written as the plug-in's client writes it.</summary>
    internal static void As(ZNetPeer peer, string op, Action<ZPackage> args)
    {
        var p = new ZPackage();
        p.Write(op); p.Write(ZNet.UidOf(peer.m_playerName)); p.Write(peer.m_playerName);
        args(p);
        peer.RemoteInvoke(ZNet.GetUID(), Net.RpcC2S, p);
    }

    /// <summary>A guild made for free by the host, or by a second player's peer.</summary>
    internal void Guild(string name, string tag, ZNetPeer peer = null, string color = "#FF0000")
    {
        Plugin.GuildCost.Value = 0;
        Action<ZPackage> create = p => { p.Write(name); p.Write(tag); p.Write(color); p.Write(0L); };
        if (peer == null) Client.Send("g_create", create); else As(peer, "g_create", create);
        Do("wait 0.5");
    }

    /// <summary>A second player's peer joins the world and says hello.</summary>
    internal ZNetPeer Join(string name)
    {
        var peer = ZNet.instance.AddPeer(name);
        // As in the game, the server knows the player's character (its ZDO carries his id) before his client says hello. It
        // stands where the host does; no body is made for it here (a test that needs one makes it).
        var z = ZDOMan.instance.CreateNewZDO(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero, 0);
        z.SetOwner(peer.m_uid); z.Set(ZDOVars.s_playerID, peer.m_uid);
        peer.m_characterID = z.m_uid;
        StartTests.Send(peer, "hello", Plugin.ModVersion);
        Do("wait 0.5");
        return peer;
    }

    public void Dispose()
    {
        GameHost.Stop();
        Engine.Reset();
        // The .cfg is shared by the tests: a setting a test changed (also one that failed half way, or edited the file)
        // goes back to its default, so the next test starts from the plug-in's defaults.
        foreach (var f in typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            if (f.GetValue(null) is BepInEx.Configuration.ConfigEntryBase e && !Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
    }
}
