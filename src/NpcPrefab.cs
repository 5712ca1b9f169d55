/*
 * Creates, once, an inactive clone of the game's Player prefab, strips its game-assembly
 * behaviours except networking and equipment visuals, adds a build Piece plus the NPC components,
 * and registers it in ZNetScene. Register runs on each ZNetScene Awake; Build runs only while
 * Prefab is null, and later calls only re-add the same clone to the prefab list and name-hash map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// Clone do Player: FBX e esqueleto do próprio jogo, sem os componentes de gameplay.
/// </summary>
internal static class NpcPrefab
{
    internal const string Name = "ValheimNPC";

    internal static GameObject Prefab;
    private static GameObject _holder;

    internal static void Register(ZNetScene zns)
    {
        if (zns == null)
        {
            return;
        }

        try
        {
            // Prefab is static, so scenes created later reuse the clone built the first time.
            if (Prefab == null)
            {
                GameObject player = zns.GetPrefab("Player");
                if (player == null)
                {
                    Plugin.Log.LogError("Prefab Player não encontrado, NPCs desativados.");
                    return;
                }

                Prefab = Build(player);
            }

            if (!zns.m_prefabs.Contains(Prefab))
            {
                zns.m_prefabs.Add(Prefab);
            }

            Dictionary<int, GameObject> named = Traverse.Create(zns)
                .Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            // Writing the private name-hash map lets lookups by "ValheimNPC" resolve to the clone.
            named?[Name.GetStableHashCode()] = Prefab;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Erro registrando o prefab do NPC: {e}");
        }
    }

    private static GameObject Build(GameObject player)
    {
        _holder = new GameObject("ValheimNPCs_Prefabs");
        // Parented under this inactive holder, the clone never runs as a live object and survives
        // scene loads.
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);

        GameObject go = UnityEngine.Object.Instantiate(player, _holder.transform, false);
        go.name = Name;
        Strip(go);

        ZNetView view = go.GetComponent<ZNetView>();
        // Persistent keeps each placed NPC's ZDO in the saved world.
        view.m_persistent = true;
        view.m_distant = false;
        ZSyncTransform sync = go.GetComponent<ZSyncTransform>();
        if (sync != null)
        {
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
        }

        // NameToLayer returns -1 when the layer is missing, and the clone then keeps its original
        // layer.
        int layer = LayerMask.NameToLayer("character");
        if (layer >= 0)
        {
            go.layer = layer;
        }

        Animator animator = go.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            // Without root motion the animator does not move the NPC, and animation events are not
            // sent.
            animator.applyRootMotion = false;
            animator.fireEvents = false;
        }

        // Peça para o martelo poder construir o NPC; o martelo não a remove.
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "NPC";
        piece.m_description = Translations.Get("piece_desc");
        piece.m_icon = NpcHammer.Icon;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_resources = System.Array.Empty<Piece.Requirement>();
        // Free to build and not removable with the hammer.
        piece.m_canBeRemoved = false;
        piece.m_clipEverything = true;

        go.AddComponent<NpcComponent>();
        go.AddComponent<NpcLife>();

        Plugin.Log.LogInfo("Prefab do NPC criado.");
        return go;
    }

    /// <summary>Remove os componentes específicos de gameplay do Player clonado.</summary>
    private static void Strip(GameObject go)
    {
        // Matching is by exact type, and only types from the game's assembly are removed, so Unity
        // and other assemblies' components stay.
        HashSet<Type> keep = [typeof(ZNetView), typeof(ZSyncTransform), typeof(VisEquipment)];
        Assembly gameAssembly = typeof(ZNetView).Assembly;

        // Unity refuses to destroy a component another still requires, so passes repeat, up to
        // six, until one removes nothing.
        for (int pass = 0; pass < 6; pass++)
        {
            bool removedAny = false;
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null)
                {
                    continue;
                }

                Type type = mb.GetType();
                if (keep.Contains(type) || type.Assembly != gameAssembly)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(mb);
                removedAny = true;
            }

            if (!removedAny)
            {
                break;
            }
        }

        foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(rb);
        }
    }
}
