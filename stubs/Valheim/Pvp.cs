// Stand-in for the game Valheim (a hit on another process's character goes to its owner; the local player's
// respawn after death): written from the plug-in's calls, not from the game.
using System.Linq;
using UnityEngine;

public partial class Character
{
    /// The owner's end of Damage: the character of that ZDO takes the hit here.
    internal static void RPC_RoutedDamage(long sender, ZDOID id, ZPackage hit)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var c = go != null ? go.GetComponent<Character>() : null;
        if (c != null && !c.m_dead) c.RPC_Damage(sender, HitData.Unpack(hit));
    }
}

public partial class HitData
{
    /// The hit as a package: damages, point, direction, push, skill, tool tier and the attacker's ZDO.
    internal ZPackage Pack()
    {
        var p = new ZPackage(); var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, m_pushForce }) p.Write(v);
        p.Write(m_point); p.Write(m_dir); p.Write((int)m_skill); p.Write((int)m_toolTier);
        var nv = m_attacker != null ? m_attacker.GetComponent<ZNetView>() : null;
        p.Write(nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None);
        return p;
    }
    internal static HitData Unpack(ZPackage p)
    {
        var h = new HitData();
        ref var d = ref h.m_damage;
        d.m_damage = p.ReadSingle(); d.m_blunt = p.ReadSingle(); d.m_slash = p.ReadSingle(); d.m_pierce = p.ReadSingle(); d.m_chop = p.ReadSingle(); d.m_pickaxe = p.ReadSingle();
        d.m_fire = p.ReadSingle(); d.m_frost = p.ReadSingle(); d.m_lightning = p.ReadSingle(); d.m_poison = p.ReadSingle(); d.m_spirit = p.ReadSingle(); h.m_pushForce = p.ReadSingle();
        h.m_point = p.ReadVector3(); h.m_dir = p.ReadVector3(); h.m_skill = (Skills.SkillType)p.ReadInt(); h.m_toolTier = (short)p.ReadInt();
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(p.ReadZDOID()) : null;
        h.m_attacker = go != null ? go.GetComponent<Character>() : null;
        return h;
    }
}

public partial class Player
{
    /// The new body takes what the player profile keeps: the items left, skills, custom data, known keys.
    internal void TakeOver(Player dead)
    {
        m_inventory.MoveAll(dead.m_inventory);
        foreach (var it in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { it.m_equipped = false; EquipItem(it); }
        if (dead.m_skills != null) m_skills.CopyFrom(dead.m_skills);
        foreach (var kv in dead.m_customData) m_customData[kv.Key] = kv.Value;
        m_uniqueKeys.UnionWith(dead.m_uniqueKeys);
    }
}

public partial class Game
{
    float m_respawnAt = -1f;
    /// The world's start spot: on the ground at the world's centre.
    internal static Vector3 StartSpot() => new Vector3(0f, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 32f, 0f);
    /// The local player died: after the delay a new body spawns at the world's start spot.
    public void RequestRespawn(float delay) => m_respawnAt = Time.time + delay;
    void Update()
    {
        if (m_respawnAt < 0f || Time.time < m_respawnAt) return;
        m_respawnAt = -1f;
        var dead = Player.m_localPlayer;
        if (dead == null || !dead.IsDead()) return;
        CharacterPrefabs.SpawnLocalPlayer(dead.GetPlayerName(), dead.GetPlayerID(), StartSpot()).TakeOver(dead);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(dead.gameObject); else Destroy(dead.gameObject);
    }
}
