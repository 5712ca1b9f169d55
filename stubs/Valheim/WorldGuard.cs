// Stand-in for the game Valheim (what a territory guards besides chests and fires: doors, portals, ore deposits and
// creature spawners), made in code like the other prefabs: written from the plug-in's calls, not from the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A door: E opens or closes it (the state is kept in its ZDO when it has one).</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    bool m_open;
    ZNetView View => GetComponent<ZNetView>();
    public bool IsOpen() => View != null && View.IsValid() ? View.GetZDO().GetInt("state", 0) != 0 : m_open;
    public string GetHoverText() => m_name + "\n[E] " + (IsOpen() ? "Close" : "Open");
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = !IsOpen();
        if (View != null && View.IsValid()) View.GetZDO().Set("state", m_open ? 1 : 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A rock to mine (an ore deposit): loses health to hits and is removed at zero.</summary>
public class MineRock : MonoBehaviour, Hoverable
{
    public string m_name = "Rock";
    public float m_health = 30f;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        var nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.Destroy(); else Destroy(gameObject);
    }
}

public static class GuardPrefabs
{
    static readonly List<GameObject> s_nature = new List<GameObject>();

    /// The world's own objects that a claim may not cover: an ore deposit and a creature spawner.
    public static List<GameObject> Nature()
    {
        if (s_nature.Count > 0 && s_nature[0] != null) return s_nature;
        s_nature.Clear();   // a new world after Engine.Reset makes them again
        GameObject Make(string name)
        {
            var go = CharacterPrefabs.New(name);
            go.AddComponent<ZNetView>();
            s_nature.Add(go);
            return go;
        }
        Make("rock4_copper").AddComponent<MineRock>().m_name = "Copper deposit";
        Make("Spawner_GreydwarfNest").AddComponent<CreatureSpawner>();
        return s_nature;
    }

    /// What a pickaxe makes where it hits the ground: a terrain op that lowers it in a 2 m circle.
    public static GameObject Dig()
    {
        var go = CharacterPrefabs.New("digg");
        var op = go.AddComponent<TerrainOp>();
        op.m_settings.m_level = true; op.m_settings.m_levelRadius = 2f;
        return go;
    }

    /// The pieces of WorldPrefabs.Pieces that a territory guards besides chests and fires: a door and a portal.
    public static void Pieces(System.Func<string, string, (string, int)[], Piece> make)
    {
        make("wood_door", "$piece_wooddoor", new[] { ("Wood", 4) }).gameObject.AddComponent<Door>();
        make("portal_wood", "$piece_portal", new[] { ("Wood", 10) }).gameObject.AddComponent<TeleportWorld>();
    }
}
