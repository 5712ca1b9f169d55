using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>Tints the guild members' pins each time the minimap updates its pins.</summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
internal static class GuildPinColorPatch
{
    private static void Postfix() => MapMarkers.TintMembers();
}

/// <summary>Ctrl or Alt + middle-click on the map marks the spot for your guild or your party - the pin lives for the
/// configured time and is exactly where the click was.</summary>
internal static class MapPings
{
    // The current map instance - map pins live on the map, so they are forgotten when it changes.
    private static Minimap _map;
    private static float _lastSent;
    internal static bool TrySend(Vector3 pos)
    {
        var guild = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        var party = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        // Only exactly one of the two modifiers makes a ping. With neither or both held, the click
        // goes to the map's own action.
        if (party == guild || !Client.Ready) return false;
        // Free build turns this click into teleport - teleporting is the wanted effect there, not pinging.
        if (guild && Player.m_debugMode && Console.instance != null && Console.instance.IsCheatsEnabled()) return false;

        // Inside the one-second cooldown the click is still swallowed, so repeated clicks never
        // fall through to the map's action.
        if (Time.time - _lastSent < 1f) return true;
        if (guild && Client.MyGuild == null) { Client.Show(Translations.Get("msg_no_guild")); return true; }

        if (party && !Client.InParty) { Client.Show(Translations.Get("msg_no_party")); return true; }
        // The cooldown starts only when a ping is really sent, not when the no-guild or no-party
        // message is shown.
        _lastSent = Time.time;
        Client.Send(guild ? "g_ping" : "p_ping", w => { w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); });
        return true;
    }

    internal static void Read(ZPackage pkg)
    {
        int scope = pkg.ReadInt();        // 0 = party 1 = guild
        string group = pkg.ReadString();
        string color = Client.SafeColor(pkg.ReadString(), scope == 0 ? "#8CF272" : "#9AE3FF");
        string who = pkg.ReadString();
        var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        if (scope == 0) group = Translations.Get("chat_party_tag");

        // The distance is measured from each player's own position.
        var me = Player.m_localPlayer;
        // Without a local player the distance reads 0.
        int dist = me != null ? Mathf.RoundToInt(Utils.DistanceXZ(me.transform.position, pos)) : 0;
        Client.ShowInChat($"<color={color}>[{group}]</color> " + Translations.F("msg_ping", Client.Styled(who), dist));

        var map = Minimap.instance;
        if (map == null) return;
        // Drops the records of pings made on an earlier map before this one is added.
        Forget(map);
        ColorUtility.TryParseHtmlString(color, out var c);
        var pin = MapMarkers.NewPin(map, pos, "[" + group + "] " + who, MapMarkers.TargetIcon(c), Minimap.PinType.Icon3);
        if (pin == null) return;
        pin.m_doubleSize = true; pin.m_animate = true; // big and bouncing
        Active.Add(new Ping { Pin = pin, Until = Time.time + Plugin.PingSeconds.Value });
    }

    private class Ping { public Minimap.PinData Pin; public float Until; }
    private static readonly List<Ping> Active = [];

    /// <summary>The pin falls off the map at its own time - the packet that had to say so can be lost or late.</summary>
    internal static void Tick()
    {
        if (Active.Count == 0) return;
        var map = Minimap.instance;
        // This runs before the null check, so a closed map also clears the list. Its pins are
        // never removed through a later map.
        Forget(map);
        if (map == null) return;
        // The loop runs backwards so that RemoveAt does not shift entries not yet visited.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            if (Time.time < Active[i].Until) continue;
            if (Active[i].Pin != null) map.RemovePin(Active[i].Pin);
            Active.RemoveAt(i);
        }
    }

    private static void Forget(Minimap map)
    {
        if (map == _map) return;
        _map = map;
        Active.Clear();
    }
}

/// <summary>A middle-click with Ctrl or Alt held sends a ping instead of the map's own middle-click action.</summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick))]
internal static class MapPingClickPatch
{
    private static readonly System.Reflection.MethodInfo ToWorld =
        AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
    /// <summary>
    /// Returning false skips the map's own middle-click. If the private method was not found, the
    /// map always keeps its own behaviour.
    /// </summary>
    private static bool Prefix(Minimap __instance) =>
        ToWorld == null || !MapPings.TrySend((Vector3)ToWorld.Invoke(__instance, [ZInput.pointerPosition]));
}

/// <summary>Expires old pings on every map update.</summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
internal static class MapPingTickPatch
{
    private static void Postfix() => MapPings.Tick();
}
