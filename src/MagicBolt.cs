using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// Bola mágica que viaja do NPC até o alvo. Clona um prefab de projétil vanilla (mesmas luzes e
/// partículas), mas o prefab real causa dano e voa por conta própria: sobra só a aparência e quem
/// controla a trajetória é este script.
/// </summary>
internal class MagicBolt : MonoBehaviour
{
    private Vector3 _from;
    private Vector3 _to;
    private float _start;
    private float _time;

    internal static void Shoot(Vector3 from, Vector3 to, GameObject prefab, float delay)
    {
        // Tiro só visual: nada longe do jogador local.
        Player me = Player.m_localPlayer;
        // Squared distance avoids a square root, so the 60 m radius is compared as 3600.
        if (prefab == null || me == null || (me.transform.position - from).sqrMagnitude > 60f * 60f)
        {
            return;
        }

        // The prefab is switched off so the clone starts inactive and none of its scripts wake
        // before they are stripped. The finally restores the prefab's own state even if
        // Instantiate throws.
        bool was = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject bolt;
        try
        {
            bolt = Instantiate(prefab, from, Quaternion.LookRotation(to - from));
        }
        finally
        {
            prefab.SetActive(was);
        }
        bolt.name = "ValheimNPCs_Bolt";

        // O que faz o prefab causar dano, voar sozinho ou se destruir some.
        Projectile[] projectiles = bolt.GetComponentsInChildren<Projectile>(true);
        for (int i = 0; i < projectiles.Length; i++)
        {
            // DestroyImmediate, not Destroy: deferred destruction would leave these components
            // alive when the clone is activated below.
            DestroyImmediate(projectiles[i]);
        }

        ZSyncTransform[] syncs = bolt.GetComponentsInChildren<ZSyncTransform>(true);
        for (int i = 0; i < syncs.Length; i++)
        {
            DestroyImmediate(syncs[i]);
        }

        TimedDestruction[] lifetimes = bolt.GetComponentsInChildren<TimedDestruction>(true);
        for (int i = 0; i < lifetimes.Length; i++)
        {
            DestroyImmediate(lifetimes[i]);
        }

        Aoe[] aoes = bolt.GetComponentsInChildren<Aoe>(true);
        for (int i = 0; i < aoes.Length; i++)
        {
            DestroyImmediate(aoes[i]);
        }

        ZNetView[] views = bolt.GetComponentsInChildren<ZNetView>(true);
        for (int i = 0; i < views.Length; i++)
        {
            DestroyImmediate(views[i]);
        }

        Rigidbody[] bodies = bolt.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            DestroyImmediate(bodies[i]);
        }

        Collider[] colliders = bolt.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            DestroyImmediate(colliders[i]);
        }

        MagicBolt mover = bolt.AddComponent<MagicBolt>();
        mover._from = from;
        mover._to = to;
        mover._start = Time.time + delay;
        // Speed is 25 units per second, with at least 0.1 s so Update never divides by zero: 50 m
        // takes 2 s.
        mover._time = Mathf.Max(0.1f, Vector3.Distance(from, to) / 25f);
        bolt.SetActive(true);
        // Lifetime covers the delay, the flight and 1.5 s more at the target.
        Destroy(bolt, delay + mover._time + 1.5f);
    }

    private void Update()
    {
        // Before _start, t clamps to 0 and the bolt waits at from; past the end it stays at to.
        float t = Mathf.Clamp01((Time.time - _start) / _time);
        transform.position = Vector3.Lerp(_from, _to, t);
    }
}
