/*
 * Builds a hidden copy of the game's Hammer item whose build table holds the NPC piece plus one
 * piece per editor template, and registers that copy with ZNetScene and ObjectDB. Both
 * registration paths go through EnsureBuilt, so whichever first finds the vanilla Hammer creates
 * the copy, and later calls only re-add it to lists and hash maps. A recipe is added once per
 * ObjectDB and enabled only for admins, a flag UpdateRecipe reapplies. RefreshTemplates rebuilds
 * the template pieces from Client.Templates and refreshes the local player's build menu, and
 * SpawnTemplate writes a template's fields into a new NPC's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// O martelo dos NPCs: clone do martelo vanilla (visual, mecânica e comportamento de build
/// preservados) com o próprio NPC como objeto construível.
/// </summary>
internal static class NpcHammer
{
    internal const string Name = "HammerNPC";
    private const string RecipeName = "Recipe_HammerNPC";

    /// <summary>
    /// Every recipe created, across every ObjectDB seen, so UpdateRecipe can toggle all of them;
    /// destroyed recipes compare equal to null in Unity and are pruned before use.
    /// </summary>
    private static readonly List<Recipe> Recipes = [];

    internal static GameObject Prefab;
    private static PieceTable _table;
    private static GameObject _holder;
    private static GameObject _tplHolder;
    /// <summary>
    /// TplPieces maps a template id to its cloned piece; TplByPrefab is the reverse map that
    /// TemplateOf reads when a piece is placed.
    /// </summary>
    private static readonly Dictionary<string, GameObject> TplPieces = [];
    private static readonly Dictionary<GameObject, NpcTemplate> TplByPrefab = [];

    internal static Sprite Icon => Assets.Icon;

    /// <summary>Constrói o martelo e a tabela de peças a partir do Hammer vanilla (uma vez só).</summary>
    private static void EnsureBuilt(GameObject vanillaHammer)
    {
        // Built only once; if the vanilla Hammer is not found yet nothing is created, and a later
        // registration call retries.
        if (Prefab != null || vanillaHammer == null)
        {
            return;
        }

        // Clones parented under this inactive holder stay inactive in the hierarchy, so they act
        // only as templates, and DontDestroyOnLoad keeps them across scene loads.
        _holder = new GameObject("ValheimNPCs_Hammer");
            _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);

        GameObject tableGo = new("_NPCHammerPieceTable");
        tableGo.transform.SetParent(_holder.transform, false);
        _table = tableGo.AddComponent<PieceTable>();
        _table.m_pieces = [];

        GameObject hammer = UnityEngine.Object.Instantiate(vanillaHammer, _holder.transform, false);
        hammer.name = Name;

        ItemDrop drop = hammer.GetComponent<ItemDrop>();
        // Dropping the item then spawns this clone instead of the vanilla Hammer.
        drop.m_itemData.m_dropPrefab = hammer;

        ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
        data.m_name = Translations.Get("hammer_name");
        data.m_description = Translations.Get("hammer_desc");
        // The hammer's build menu comes from this table instead of the vanilla one.
        data.m_buildPieces = _table;
        if (Icon != null)
        {
            data.m_icons = [Icon];
        }

        Prefab = hammer;
        // Adds nothing if NpcPrefab is not built yet; the registration methods call AddNpcPiece
        // again for that reason.
        AddNpcPiece();
    }

    private static void AddNpcPiece()
    {
        // The Contains check keeps repeated calls from listing the NPC piece twice.
        if (_table != null && NpcPrefab.Prefab != null && !_table.m_pieces.Contains(NpcPrefab.Prefab))
        {
            _table.m_pieces.Add(NpcPrefab.Prefab);
        }
    }

    internal static void RegisterZNetScene(ZNetScene zns)
    {
        // In the ZNetScene Awake postfix NpcPrefab.Register runs just before this, so the NPC
        // piece is usually available here.
        EnsureBuilt(zns.GetPrefab("Hammer"));
        if (Prefab == null)
        {
            return;
        }

        AddNpcPiece();
        if (!zns.m_prefabs.Contains(Prefab))
        {
            zns.m_prefabs.Add(Prefab);
        }

        // The private name-hash map is filled directly so lookups by the name "HammerNPC" find the
        // clone; the null-conditional skips this if the field is absent.
        Dictionary<int, GameObject> named = Traverse.Create(zns)
            .Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
        named?[Name.GetStableHashCode()] = Prefab;
    }

    internal static void RegisterObjectDB(ObjectDB db)
    {
        // An ObjectDB with no items cannot supply the vanilla Hammer or recipe ingredients, so
        // nothing is registered.
        if (db == null || db.m_items == null || db.m_items.Count == 0)
        {
            return;
        }

        // O Hammer vanilla pode faltar num Awake; constrói quando ele aparece.
        EnsureBuilt(db.GetItemPrefab("Hammer"));
        if (Prefab == null)
        {
            return;
        }

        AddNpcPiece();
        if (!db.m_items.Contains(Prefab))
        {
            db.m_items.Add(Prefab);
        }

        Dictionary<int, GameObject> byHash = Traverse.Create(db)
            .Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
        byHash?[Name.GetStableHashCode()] = Prefab;

        // The recipe is matched by name, so each ObjectDB gets it at most once.
        bool has = db.m_recipes.Exists(r => r != null && r.name == RecipeName);
        if (!has)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = RecipeName;
            recipe.m_item = Prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            // Enabled only for admins at creation; UpdateRecipe re-syncs the flag when admin
            // status changes.
            recipe.m_enabled = Client.IsAdmin;
            recipe.m_resources = ParseRequirements(db, Plugin.HammerRecipe.Value);
            db.m_recipes.Add(recipe);
            Recipes.RemoveAll(r => r == null);
            Recipes.Add(recipe);
        }
    }

    /// <summary>Requisitos a partir do texto da config ("Wood:4,Stone:2"); ignora prefabs inválidos.</summary>
    private static Piece.Requirement[] ParseRequirements(ObjectDB db, string text)
    {
        // Example: "Wood:4,Stone:2" gives Wood x4 and Stone x2; "Wood" or "Wood:abc" gives Wood
        // x1; "Wood:0" becomes 1 through Math.Max; empty or null text yields an empty array.
        List<Piece.Requirement> list = [];
        string[] parts = (text ?? "").Split(',');
        for (int i = 0; i < parts.Length; i++)
        {
            string[] kv = parts[i].Split(':');
            string prefab = kv[0].Trim();
            if (prefab.Length == 0)
            {
                continue;
            }

            int amount = kv.Length > 1 && int.TryParse(kv[1].Trim(), out int parsed) ? Math.Max(1, parsed) : 1;
            // Falls back to a name search over m_items when the hash lookup does not find the
            // prefab.
            GameObject itemObject = db.GetItemPrefab(prefab)
                                    ?? db.m_items.Find(x => x != null && x.name == prefab);
            ItemDrop drop = itemObject != null ? itemObject.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning($"ReceitaMartelo: item '{prefab}' não existe, ignorado.");
                continue;
            }

            // m_recover lets the materials come back when what was crafted is broken down.
            list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
        }

        return list.ToArray();
    }

    internal static void UpdateRecipe()
    {
        // Toggles every tracked recipe, including those in ObjectDB instances already replaced.
        Recipes.RemoveAll(r => r == null);
        foreach (Recipe recipe in Recipes)
        {
            recipe.m_enabled = Client.IsAdmin;
        }
    }

    /// <summary>Modelo do editor ligado à peça (null: peça genérica do NPC).</summary>
    internal static NpcTemplate TemplateOf(GameObject prefab)
    {
        // Returns null for the generic NPC piece and for any prefab not cloned by
        // RefreshTemplates.
        return prefab != null && TplByPrefab.TryGetValue(prefab, out NpcTemplate template) ? template : null;
    }

    /// <summary>Chave da linha "Tipo" do editor para uma função.</summary>
    internal static string RoleKey(int function) => function switch
    {
        NpcComponent.RoleQuest => "role_quest",
        NpcComponent.RoleBank => "role_bank",
        NpcComponent.RoleAuction => "role_auction",
        NpcComponent.RoleMail => "role_mail",
        NpcComponent.RoleVip => "role_vip",
        NpcComponent.RoleGuild => "role_guild",
        NpcComponent.RoleRank => "role_rank",
        NpcComponent.RoleTerritory => "role_territory",
        NpcComponent.RoleShop => "role_shop",
        NpcComponent.RoleBoard => "role_board",
        NpcComponent.RoleTravel => "role_travel",
        NpcComponent.RoleTransmog => "role_transmog",
        NpcComponent.RoleGuard => "role_guard",
        _ => "role_none",
    };

    /// <summary>Uma peça por modelo criado no editor, na mesma tabela do martelo.</summary>
    internal static void RefreshTemplates()
    {
        // Needs both the hammer's table and the NPC prefab; before both exist this does nothing.
        if (_table == null || NpcPrefab.Prefab == null)
        {
            return;
        }

        if (_tplHolder == null)
        {
            _tplHolder = new GameObject("ValheimNPCs_Templates");
            _tplHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_tplHolder);
        }

        // Só admins veem os modelos no martelo.
        List<NpcTemplate> current = Client.IsAdmin
            ? Client.Templates.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        // All template pieces come off the table first and are re-added below in sorted order,
        // which avoids duplicates.
        foreach (GameObject piece in TplPieces.Values)
        {
            _table.m_pieces.Remove(piece);
        }

        // Iterates a copy of the keys because entries are removed inside the loop; for non-admins
        // the list is empty, so every template piece is destroyed.
        foreach (string id in TplPieces.Keys.ToList())
        {
            if (!current.Any(t => t.id == id))
            {
                TplByPrefab.Remove(TplPieces[id]);
                UI.TemplateIcons.Forget(id);
                UnityEngine.Object.Destroy(TplPieces[id]);
                TplPieces.Remove(id);
            }
        }

        // Keeps the generic NPC piece on the table ahead of the template pieces.
        AddNpcPiece();
        foreach (NpcTemplate template in current)
        {
            // A clone destroyed elsewhere reads as null and is recreated.
            if (!TplPieces.TryGetValue(template.id, out GameObject piece) || piece == null)
            {
                piece = UnityEngine.Object.Instantiate(NpcPrefab.Prefab, _tplHolder.transform, false);
                piece.name = "ValheimNPC_" + template.id;
                TplPieces[template.id] = piece;
            }

            TplByPrefab[piece] = template;
            Piece comp = piece.GetComponent<Piece>();
            comp.m_name = template.name;
            Sprite icon = UI.TemplateIcons.For(template);
            if (icon != null)
            {
                comp.m_icon = icon;
            }

            // The description names the template's role through RoleKey, falling back to role_none
            // for unknown values.
            comp.m_description = Translations.F("tpl_piece_desc", Translations.Get(RoleKey(template.function)));
            _table.m_pieces.Add(piece);
        }

        // Without this the open build menu would keep showing the pieces from before the refresh.
        RefreshBuildMenu();
    }

    /// <summary>Instancia o NPC em pos/rot e grava o modelo no ZDO dele (false sem modelo ou sem prefab).</summary>
    internal static bool SpawnTemplate(NpcTemplate t, Vector3 pos, Quaternion rot)
    {
        // Returns false only when there is no template or NPC prefab; an NPC spawned without a ZDO
        // still returns true with no template data written.
        if (t == null || NpcPrefab.Prefab == null)
        {
            return false;
        }

        GameObject go = UnityEngine.Object.Instantiate(NpcPrefab.Prefab, pos, rot);
        NpcComponent comp = go.GetComponent<NpcComponent>();
        ZDO zdo = comp != null ? comp.Zdo : null;
        if (zdo == null)
        {
            return true;
        }

        zdo.Set("vnpc_init", 1);
        zdo.Set("vnpc_name", t.name ?? "");
        zdo.Set("vnpc_roles", t.function);
        zdo.Set("vnpc_dialog", t.dialog ?? "");
        zdo.Set("vnpc_access", t.access ?? "");
        zdo.Set("vnpc_quests", t.quests ?? "");
        zdo.Set("vnpc_travel", t.travel ?? "");
        // The look is parsed from the template's look string straight into the ZDO.
        UI.NpcEditor.ApplyLookString(zdo, t.look);
        if (Player.m_localPlayer != null)
        {
            // Quem construiu fica como criador desde o primeiro instante.
            zdo.Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        }

        // The new NPC is reported to Client right after its ZDO fields are written.
        Client.RegisterNpc(comp);
        return true;
    }

    /// <summary>Refaz as listas de receitas e peças do jogador para o menu do martelo refletir os modelos atuais.</summary>
    private static void RefreshBuildMenu()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        try
        {
            // Both list updates are private Player methods reached by reflection; failures are
            // only logged at debug level.
            Traverse t = Traverse.Create(player);
            t.Method("UpdateKnownRecipesList").GetValue();
            // Available pieces are rebuilt only while the player has a build table set.
            if (t.Field("m_buildPieces").GetValue() != null)
            {
                t.Method("UpdateAvailablePiecesList").GetValue();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Atualizando o menu do martelo: {e.Message}");
        }
    }

   /// <summary>
   /// Recognises the hammer by its drop prefab's name, which EnsureBuilt points at the clone.
   /// </summary>
   internal static bool IsHammer(ItemDrop.ItemData item)
        => item?.m_dropPrefab != null && item.m_dropPrefab.name == Name;
}
