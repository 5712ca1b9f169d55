/*
 * Enforces per-location territory rules through Harmony patches on the game's methods for placing,
 * removing, damaging, interacting, picking up, dropping, teleporting and digging. Most prefixes
 * first call TerritoryGuard.Local, so only the local player's own actions are checked, then ask
 * Client about a TerritoryRules permission at the relevant position. A false result skips the game
 * method and, where that method returns bool, forces its result to false. Patches that look up
 * their target by name use Prepare, so Harmony skips them when the method is not found.
 * TerritorySafe and TerritoryFuel protect structures, crops and tamed animals and top up fuel
 * where Client or Server allow it, and the raid postfix passes event points to Server.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimNPCs
{
  internal static class TerritoryFuel
  {
    /// <summary>
    /// Raises stored fuel to max where the position grants free fuel, and only on the ZDO owner.
    /// Example: with max 10, a stored 4 becomes 10, while a stored 12 stays 12, because only values
    /// below max are raised.
    /// </summary>
    internal static void Fill(ZNetView nview, float max, Vector3 pos)
    {
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) { return; }
      if (max <= 0) { return; }
      // A client-side rule is enough on its own; otherwise an instance that is the server may
      // grant free fuel from Server's data.
      if (!Client.FreeFuelAt(pos) && !(ZNet.instance != null && ZNet.instance.IsServer() && Server.FreeFuelAt(pos))) { return; }
      ZDO zdo = nview.GetZDO();
      if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < max) { zdo.Set(ZDOVars.s_fuel, max); }
    }
  }

  [HarmonyPatch]
  internal static class FireplaceFuelPatch
  {
    /// <summary>
    /// Cached field accessor for the private network view, so each prefix call avoids a reflection
    /// lookup.
    /// </summary>
    static readonly AccessTools.FieldRef<Fireplace, ZNetView> View = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Fireplace), "UpdateFireplace"); }
    static bool Prepare() { return TargetMethod() != null; }

    static void Prefix(Fireplace __instance)
    {
      // Fireplaces with infinite fuel need no refill and are skipped.
      if (__instance.m_infiniteFuel) { return; }
      TerritoryFuel.Fill(View(__instance), __instance.m_maxFuel, __instance.transform.position);
    }
  }

  [HarmonyPatch]
  internal static class OvenFuelPatch
  {
    static readonly AccessTools.FieldRef<CookingStation, ZNetView> View = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

    static MethodBase TargetMethod() { return AccessTools.Method(typeof(CookingStation), "UpdateFuel"); }
    static bool Prepare() { return TargetMethod() != null; }

    static void Prefix(CookingStation __instance)
    {
      // Stations that don't burn fuel are skipped.
      if (!__instance.m_useFuel) { return; }
      TerritoryFuel.Fill(View(__instance), __instance.m_maxFuel, __instance.transform.position);
    }
  }

  internal static class TerritoryGuard
  {
    /// <summary>
    /// Collects instance methods declared on Player that take a Piece parameter. Every
    /// TryPlacePiece overload is preferred, and PlacePiece is used only when none exist. An empty
    /// list disables TerritoryPlacePatch through its Prepare.
    /// </summary>
    internal static List<MethodBase> PlaceMethods()
    {
      // Publics und privates Platzieren, beim eigenen Spieler
      var all = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(m => m.DeclaringType == typeof(Player) && m.GetParameters().Any(p => p.ParameterType == typeof(Piece))).ToList();
      var named = all.Where(m => m.Name == "TryPlacePiece").Cast<MethodBase>().ToList();
      return named.Count > 0 ? named : all.Where(m => m.Name == "PlacePiece").Cast<MethodBase>().ToList();
    }

    // Groesste Reichweite der Gelaendeform eines Prefabs
    internal static float OpRadius(GameObject go)
    {
      TerrainOp op = go != null ? go.GetComponentInChildren<TerrainOp>(true) : null;
      TerrainOp.Settings set = op != null ? op.m_settings : null;
      // Without a TerrainOp or its settings, the radius is 0.
      if (set == null) { return 0f; }
      float radius = 0f;
      if (set.m_level) { radius = Mathf.Max(radius, set.m_levelRadius); }
      if (set.m_raise) { radius = Mathf.Max(radius, set.m_raiseRadius); }
      if (set.m_smooth) { radius = Mathf.Max(radius, set.m_smoothRadius); }
      if (set.m_paintCleared) { radius = Mathf.Max(radius, set.m_paintRadius); }
      // The multiplier is about √2, so the circle also reaches the corners of a square op.
      // Example: level 2 and smooth 3 both enabled give 3, and a square op turns that into 4.26.
      return set.m_square ? radius * 1.42f : radius;
    }

    internal static bool Local(object who)
    {
      // This is a reference comparison with the local player, so null, remote players and
      // non-Player objects all return false, and their actions pass unchecked.
      return who != null && who == (object)Player.m_localPlayer;
    }

    // Pflanzen auf Saatverbot, Gelaendeform auf Gelaendephys,
    // alles andere auf Bauphys.
    internal static bool CanPlace(Piece piece, Vector3 pos, bool warn)
    {
      if (piece == null) { return true; }
      // Plants must pass both the generic plant permission and the seed check for their prefab
      // name.
      if (piece.GetComponent<Plant>() != null) { return Client.CanTerritory(TerritoryRules.PPlant, pos, warn) && Client.SeedAllowed(Utils.GetPrefabName(piece.gameObject), pos, warn); }
      // Terrain-shaping pieces are checked over an area as wide as their OpRadius, not just at one
      // point.
      if (piece.GetComponent<TerrainOp>() != null) { return Client.CanTerritoryArea(TerritoryRules.PTerrain, pos, OpRadius(piece.gameObject), warn); }
      return Client.CanTerritory(TerritoryRules.PBuild, pos, warn);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryPlacePatch
  {
    static bool Prepare() { return TerritoryGuard.PlaceMethods().Count > 0; }
    static IEnumerable<MethodBase> TargetMethods() { return TerritoryGuard.PlaceMethods(); }

    static bool Prefix(Player __instance, object[] __args)
    {
      if (!TerritoryGuard.Local(__instance)) { return true; }
      // Arguments are matched by type rather than position, so every patched overload works. The
      // position is the first Vector3 argument, else the placement ghost, else the player's own
      // position.
      Piece piece = __args.OfType<Piece>().FirstOrDefault();
      GameObject ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
      Vector3 pos = __args.OfType<Vector3>().Cast<Vector3?>().FirstOrDefault() ?? (ghost != null ? ghost.transform.position : __instance.transform.position);
      return TerritoryGuard.CanPlace(piece, pos, true);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryGhostPatch
  {
    /// <summary>
    /// Reflection handles used to mark the ghost invalid; any of them may be null, and the
    /// null-conditional calls below then do nothing.
    /// </summary>
    static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
    static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) });
    static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    /// <summary>
    /// Holds the PrivateZone value, parsed once from the status field's own enum type.
    /// </summary>
    static object _privateZone;

    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Player), "UpdatePlacementGhost"); }
    static bool Prepare() { return TargetMethod() != null; }

    /// <summary>
    /// Runs after the game's ghost update and overrides its result with PrivateZone and an invalid
    /// ghost when the territory forbids the selected piece. It passes warn false, unlike the
    /// placement prefix.
    /// </summary>
    static void Postfix(Player __instance)
    {
      if (!TerritoryGuard.Local(__instance)) { return; }
      GameObject ghost = Ghost(__instance);
      if (ghost == null || !ghost.activeSelf) { return; }
      if (TerritoryGuard.CanPlace(__instance.GetSelectedPiece(), ghost.transform.position, false)) { return; }
      // Any reflection error is swallowed, leaving the status the game set.
      try
      {
        if (_privateZone == null && Status != null) { _privateZone = Enum.Parse(Status.FieldType, "PrivateZone"); }
        Status?.SetValue(__instance, _privateZone);
        SetValid?.Invoke(__instance, new object[] { false });
      }
      catch { }
    }
  }

  [HarmonyPatch]
  internal static class TerritoryRemovePatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Player), "RemovePiece"); }
    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(Player __instance, ref bool __result)
    {
      if (!TerritoryGuard.Local(__instance)) { return true; }
      // Removal is tested at the player and at a point 4 units ahead along the camera's forward
      // axis, and both must allow it. Without a camera, the player's own facing is used.
      Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : __instance.transform;
      Vector3 looking = __instance.transform.position + cam.forward * 4f;
      if (Client.CanTerritory(TerritoryRules.PRemove, __instance.transform.position, true)
        && Client.CanTerritory(TerritoryRules.PRemove, looking, true)) { return true; }
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(WearNTear), "Damage")]
  internal static class TerritoryStructureDamagePatch
  {
    static bool Prefix(WearNTear __instance, HitData hit)
    {
      // A null hit, or one whose attacker isn't the local player, passes unchecked.
      return hit == null || !TerritoryGuard.Local(hit.GetAttacker()) || Client.CanTerritory(TerritoryRules.PDamage, __instance.transform.position, true);
    }
  }

  [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
  internal static class TerritoryIndestructiblePatch
  {
    static bool Prefix(WearNTear __instance, ref bool __result)
    {
      // Refuses ApplyDamage from any source, returning false, when the position is indestructible.
      if (!TerritorySafe.At(__instance.transform.position)) { return true; }
      __result = false;
      return false;
    }
  }

  internal static class TerritorySafe
  {
    internal static bool At(Vector3 pos)
    {
      // A dedicated server consults only Server. Any other instance consults Client and, when
      // hosting, Server as well.
      return (ZNet.instance != null && ZNet.instance.IsDedicated())
        ? Server.IndestructibleAt(pos)
        : Client.IndestructibleAt(pos) || (ZNet.instance != null && ZNet.instance.IsServer() && Server.IndestructibleAt(pos));
    }
    /// <summary>
    /// Also true for a null hit or a null attacker, so damage without an attacker counts as
    /// non-player.
    /// </summary>
    internal static bool NotPlayer(HitData hit) { return !(hit?.GetAttacker() is Player); }
  }

  [HarmonyPatch]
  internal static class TerritoryCropsPatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Destructible), "RPC_Damage"); }
    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(Destructible __instance, HitData hit)
    {
      // Player hits return here and are left to the gather and structure damage patches.
      if (!TerritorySafe.NotPlayer(hit)) { return true; }
      // Only objects carrying a Piece, Plant or Pickable are protected; other destructibles pass.
      if (__instance.GetComponent<Piece>() == null && __instance.GetComponent<Plant>() == null && __instance.GetComponent<Pickable>() == null) { return true; }
      return !TerritorySafe.At(__instance.transform.position);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryTamedPatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Character), "RPC_Damage"); }
    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(Character __instance, HitData hit)
    {
      // Only tamed non-player characters are protected, and only from non-player damage.
      if (__instance is Player || !__instance.IsTamed()) { return true; }
      if (!TerritorySafe.NotPlayer(hit)) { return true; }
      return !TerritorySafe.At(__instance.transform.position);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryDigPatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(Attack), "SpawnOnHitTerrain"); }
    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(object[] __args)
    {
      // A null attacker fails Local, so the dig goes ahead. The radius comes from the first
      // GameObject argument, and none gives 0.
      Character attacker = __args.OfType<Character>().FirstOrDefault();
      if (!TerritoryGuard.Local(attacker)) { return true; }
      Vector3 pos = __args.OfType<Vector3>().Cast<Vector3?>().FirstOrDefault() ?? attacker.transform.position;
      return Client.CanTerritoryArea(TerritoryRules.PTerrain, pos, TerritoryGuard.OpRadius(__args.OfType<GameObject>().FirstOrDefault()), true);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryInteractPatch
  {
    /// <summary>
    /// Maps component type names to permission values. Names that don't resolve to a type are
    /// dropped when Perms is built.
    /// </summary>
    static readonly Dictionary<string, int> ByName = new Dictionary<string, int>
    {
      { "Container", TerritoryRules.PChest },
      { "Door", TerritoryRules.PDoor },
      { "Pickable", TerritoryRules.PHarvest },
      { "ItemDrop", TerritoryRules.PPickup },
      { "CraftingStation", TerritoryRules.PCraft },
      { "Bed", TerritoryRules.PBed },
      { "Fermenter", TerritoryRules.PUse },
      { "Beehive", TerritoryRules.PUse },
      { "CookingStation", TerritoryRules.PUse },
      { "Switch", TerritoryRules.PUse },
      { "ItemStand", TerritoryRules.PDecor },
      { "ArmorStand", TerritoryRules.PDecor },
      { "Sign", TerritoryRules.PDecor },
      { "TeleportWorld", TerritoryRules.PPortal },
      { "PickableItem", TerritoryRules.PHarvest },
      { "Fireplace", TerritoryRules.PUse },
      { "ShieldGenerator", TerritoryRules.PUse },
      { "Turret", TerritoryRules.PUse },
      { "Vagon", TerritoryRules.PUse },
      { "ShipControlls", TerritoryRules.PUse },
      { "Tameable", TerritoryRules.PAnimals },
      { "Sadle", TerritoryRules.PAnimals }
    };
    static readonly Dictionary<Type, int> Perms = ByName.Select(kv => new KeyValuePair<Type, int>(AccessTools.TypeByName(kv.Key), kv.Value)).Where(kv => kv.Key != null).ToDictionary(kv => kv.Key, kv => kv.Value);

    static IEnumerable<MethodBase> Methods()
    {
      // Targets Interact or UseItem methods declared on each mapped type that return bool and
      // whose first parameter accepts a Humanoid, the user checked below.
      return Perms.Keys.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        .Where(m => (m.Name == "Interact" || m.Name == "UseItem") && m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 && typeof(Humanoid).IsAssignableFrom(m.GetParameters()[0].ParameterType)).Cast<MethodBase>();
    }

    static bool Prepare() { return Methods().Any(); }
    static IEnumerable<MethodBase> TargetMethods() { return Methods(); }

    static bool Prefix(object __instance, object[] __args, ref bool __result)
    {
      if (__args.Length == 0 || !TerritoryGuard.Local(__args[0])) { return true; }
      Component comp = __instance as Component;
      if (comp == null) { return true; }
      // Objects with a TombStone skip the territory check entirely.
      if (comp.GetComponent<TombStone>() != null) { return true; }
      int perm = TerritoryRules.PUse;
      // Walks from the concrete type up through its base types, so the nearest mapped type
      // supplies the permission.
      for (Type type = __instance.GetType(); type != null; type = type.BaseType)
      {
        if (Perms.TryGetValue(type, out perm)) { break; }
      }
      if (Client.CanTerritory(perm, comp.transform.position, true)) { return true; }
      __result = false;
      return false;
    }
  }

  // Aufsammeln (Humanoid.Pickup)
  [HarmonyPatch(typeof(Humanoid), "Pickup")]
  internal static class TerritoryPickupPatch
  {
    static bool Prefix(Humanoid __instance, object[] __args, ref bool __result)
    {
      // The checked position is that of the picked-up object, not the player, and warn is false.
      GameObject go = __args.OfType<GameObject>().FirstOrDefault();
      if (!TerritoryGuard.Local(__instance) || go == null) { return true; }
      if (Client.CanTerritory(TerritoryRules.PPickup, go.transform.position, false)) { return true; }
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(Character), "Damage")]
  internal static class TerritoryPvpPatch
  {
    static bool Prefix(Character __instance, HitData hit)
    {
      Player attacker = hit?.GetAttacker() as Player;
      // Self-damage and hits from non-player or remote attackers pass.
      if (attacker == null || attacker == __instance || !TerritoryGuard.Local(attacker)) { return true; }
      // Between players, a hit is refused when either the victim or the attacker stands where
      // Client reports no PvP.
      if (__instance is Player other) { return !Client.NoPvpAt(other.transform.position) && !Client.NoPvpAt(attacker.transform.position); }
      // Untamed creatures can always be hit; tamed ones need the animals permission at their
      // position.
      return !__instance.IsTamed() || Client.CanTerritory(TerritoryRules.PAnimals, __instance.transform.position, true);
    }
  }

  // Wegwerfen aus dem Inventar
  [HarmonyPatch]
  internal static class TerritoryDropPatch
  {
    static MethodBase TargetMethod()
    {
      // Picks the first DropItem overload that returns bool. Dropping is checked at the player's
      // position.
      return typeof(Humanoid).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .FirstOrDefault(m => m.Name == "DropItem" && m.ReturnType == typeof(bool));
    }

    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(Humanoid __instance, ref bool __result)
    {
      if (!TerritoryGuard.Local(__instance)
        || Client.CanTerritory(TerritoryRules.PDrop, __instance.transform.position, true)) { return true; }
      __result = false;
      return false;
    }
  }

  [HarmonyPatch]
  internal static class TerritoryPortalPatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(TeleportWorld), "Teleport"); }
    static bool Prepare() { return TargetMethod() != null; }

    static bool Prefix(TeleportWorld __instance, object[] __args)
    {
      // The traveller is found by type among the arguments and checked against the portal's
      // position.
      Player p = __args.OfType<Player>().FirstOrDefault();
      return !TerritoryGuard.Local(p) || Client.CanTerritory(TerritoryRules.PPortal, __instance.transform.position, true);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryGatherPatch
  {
    static readonly string[] Types = { "TreeBase", "TreeLog", "MineRock", "MineRock5", "Destructible" };

    static IEnumerable<MethodBase> Methods()
    {
      // Takes Damage only where it is declared directly on each listed type that resolves.
      return Types.Select(AccessTools.TypeByName).Where(t => t != null).Select(t => AccessTools.DeclaredMethod(t, "Damage")).Where(m => m != null);
    }

    static bool Prepare() { return Methods().Any(); }
    static IEnumerable<MethodBase> TargetMethods() { return Methods(); }

    static bool Prefix(Component __instance, HitData hit)
    {
      // A null hit, or one from anyone but the local player, passes.
      if (hit == null || !TerritoryGuard.Local(hit.GetAttacker())) { return true; }
      // Bauteil first, sonst Rohstoff
      return Client.CanTerritory(__instance.GetComponent<Piece>() != null ? TerritoryRules.PDamage : TerritoryRules.PGather, __instance.transform.position, true);
    }
  }

  [HarmonyPatch]
  internal static class TerritoryRaidPatch
  {
    static MethodBase TargetMethod() { return AccessTools.Method(typeof(RandEventSystem), "GetValidEventPoints"); }
    static bool Prepare() { return TargetMethod() != null; }

    static void Postfix(List<Vector3> __result)
    {
      // Runs after the game computes candidate raid points and hands non-empty lists to
      // Server.FilterRaidPoints.
      if (__result != null && __result.Count > 0) { Server.FilterRaidPoints(__result); }
    }
  }
}
