namespace ValheimNPCs;

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// Paints the guild crest on a guild banner piece, at most once a second. The
/// guild id lives in a ZDO string, set from the guild of the player who placed it.
internal class GuildBanner : MonoBehaviour
{
    /// <summary>
    /// ZDO key holding the guild id. Its value is what a placed banner paints, whichever player
    /// looks at it.
    /// </summary>
    internal const string ZdoGuild = "vnpc_guild";

    private ZNetView _view;
    private float _next;

    private void Start()
    {
        _view = GetComponent<ZNetView>();
        ZDO z = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        Piece piece = GetComponent<Piece>();
        Player me = Player.m_localPlayer;
        // Only the ZDO owner who is also the piece's creator writes the guild id, and only while
        // it is still empty. A placed banner therefore keeps the placer's guild from then on.
        if (z != null && piece != null && me != null && _view.IsOwner() &&
            z.GetString(ZdoGuild, "").Length == 0 && piece.GetCreator() == me.GetPlayerID() &&
            Client.MyGuild != null)
        {
            z.Set(ZdoGuild, Client.MyGuild.id);
        }
    }

    private void Update()
    {
        // Headless processes never paint.
        if (Plugin.IsHeadless || Time.time < _next || !Client.CrestsLoaded) return;
        // The next time is set before painting, so even a failed paint waits a full second before
        // trying again.
        _next = Time.time + 1f;
        ZDO z = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        // Without a valid ZDO, the local player's own guild is painted instead.
        string gid = z != null ? z.GetString(ZdoGuild, "") : Client.MyGuild?.id;
        if (string.IsNullOrEmpty(gid)) return;
        CrestPainter.Paint(gameObject, Client.CrestOf(gid), true, false);
    }
}

/// The guild banner pieces (wall banner, standard and flag), cloned from the
/// vanilla banner and added to the hammer's build table.
internal static class GuildBannerPiece
{
    internal const string Name = "ValheimNPCs_GuildBanner";
    internal const string StandName = "ValheimNPCs_GuildBannerStand";
    internal const string FlagName = "ValheimNPCs_GuildBannerFlag";

    internal static GameObject Prefab;
    internal static GameObject StandPrefab;
    internal static GameObject FlagPrefab;
    private static GameObject _holder;

    private static GameObject[] All => new[] { Prefab, StandPrefab, FlagPrefab };

    internal static void RegisterZNetScene(ZNetScene zns)
    {
        // The clones are made once. The registration below runs on every call, and the Contains
        // check keeps it from adding duplicates.
        if (Prefab == null)
        {
            GameObject src = zns.GetPrefab("piece_banner01");
            if (src == null) return;              // no registered prefab to clone - try next refresh
            BannerModels.Grab(zns, src);
            // The holder is inactive, so the clones parented to it stay inactive and their
            // components do not run. DontDestroyOnLoad keeps them across scene loads.
            _holder = new GameObject("ValheimNPCs_GuildBannerHolder");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            Prefab = Make(src, Name, "banner_name", 0);       // the wall banner
            StandPrefab = Make(src, StandName, "standard_name", 1);
            FlagPrefab = Make(src, FlagName, "flag_name", 2); // the flag
        }
        Dictionary<int, GameObject> named = Traverse.Create(zns).Field("m_namedPrefabs")
            .GetValue<Dictionary<int, GameObject>>();
        foreach (GameObject go in All)
        {
            if (go == null) continue;
            if (!zns.m_prefabs.Contains(go)) zns.m_prefabs.Add(go);
            // The key is the stable hash of the name set in Make, so lookups by prefab name find
            // the clone.
            if (named != null) named[go.name.GetStableHashCode()] = go;
        }
    }

    private static GameObject Make(GameObject src, string name, string title, int kind)
    {
        GameObject go = UnityEngine.Object.Instantiate(src, _holder.transform, false);
        go.name = name;
        Piece piece = go.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_name = Translations.Get(title);
            piece.m_description = Translations.Get("banner_desc");
            // No item cost. Building is gated by banner credits in GuildBannerRequirementPatch
            // instead.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_icon = BannerModels.Icon(kind);
            piece.m_comfort = Mathf.Max(1, piece.m_comfort);   // tells the client it gives comfort
            piece.m_comfortGroup = Piece.ComfortGroup.Banner;  // same group as the banner it belongs to
        }

        // If the models are not ready, the clone keeps the vanilla banner's look.
        if (BannerModels.Ready)
        {
            Bounds b = BannerModels.Strip(go);
            if (kind == 2) BannerModels.BuildFlag(go);
            else if (kind == 1) BannerModels.BuildStand(go);
            else BannerModels.BuildWall(go, b);
        }

        go.AddComponent<GuildBanner>();
        return go;
    }
    internal static void RegisterObjectDB(ObjectDB db)
    {
        // Returns early until RegisterZNetScene has created the prefabs.
        if (Prefab == null || db == null) return;
        PieceTable t = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData
            ?.m_shared?.m_buildPieces;
        if (t == null) return;
        foreach (GameObject piece in All)
            if (piece != null && !t.m_pieces.Contains(piece)) t.m_pieces.Add(piece);
    }

    /// <summary>
    /// StartsWith(Name) also matches StandName, FlagName and spawned copies, e.g.
    /// "ValheimNPCs_GuildBannerFlag(Clone)".
    /// </summary>
    internal static bool Is(Piece piece) =>
        piece != null && Prefab != null && (Array.IndexOf(All, piece.gameObject) >= 0 ||
                                            piece.name.StartsWith(Name));
}

/// Guild banner pieces are always known, but only buildable while the player's
/// guild has banner credits and the player may use them.
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
internal static class GuildBannerRequirementPatch
{
    private static bool Prefix(Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        if (!GuildBannerPiece.Is(piece)) return true;
        // Always reported as known, so the pieces always appear in the build menu.
        if (mode == Player.RequirementMode.IsKnown) { __result = true; return false; }
        GuildData g = Client.MyGuild;
        // Returning true hands the check to the original method, which passes because the pieces
        // have no resources.
        if (g != null && g.bannerCredits > 0 && Client.CanGuild(GuildRights.BuildItems))
            return true;                              // a banner credit covers it
        __result = false;
        return false;
    }
}

/// When the helmet slot is cleared, characters flagged for it show the mage hood.
/// The patch only changes which item is shown - never the player's inventory.
[HarmonyPatch]
internal static class MageHoodHelmetPatch
{
    private static readonly int Hood = "HelmetMage".GetStableHashCode();
    private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> NView =
        AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(VisEquipment), "SetHelmetEquipped");
    /// <summary>
    /// If the method cannot be found, the patch is skipped instead of failing.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static void Prefix(VisEquipment __instance, ref int __0)
    {
        // __0 is the helmet item hash, and 0 means no helmet.
        if (__0 != 0) return;                         // only when stripping to bare head
        ZNetView n = NView(__instance);
        ZDO z = n != null && n.IsValid() ? n.GetZDO() : null;
        // The synced flag decides; without a network, the player's own look does.
        bool robe = z != null ? z.GetBool("vnpc_mhood")
                              : ZNet.instance == null && Looks.HasMageHood(Looks.ShoulderLook(__instance.GetComponent<Player>()));
        // Only the shown hash is replaced, never the equipped item.
        if (robe) __0 = Hood;
    }
}
