// Stand-ins for the race mods the plug-in talks to by reflection (src/RaceMods.cs): Linejaeseras Race, Valheim Races and
// Valheim Races Fantasy. Each is a plug-in with only the members those adapters reach, written from their calls. A
// player's race is kept in the player's ZDO under the mod's key (Valheim Races' ChooseRace: what the mod's race pick does).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LinejaeserasRace
{
    [BepInPlugin("Azathoth.LinejaeserasRace", "Linejaeseras Race", "1.0.0")]
    public class LinejaeserasRacePlugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("Azathoth.LinejaeserasRace").CreateClassProcessor(typeof(Systems.LNE_RacialItems)).Patch();
    }
}

namespace LinejaeserasRace.Systems
{
    /// The racial kit: one item per race (two share the elf's name), added to ObjectDB when it wakes.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class LNE_RacialItems
    {
        public static List<string> RacialPrefabs = new List<string> { "LNE_Race_Elf", "LNE_Race_Elf_Noble", "LNE_Race_Orc" };
        static void Postfix(ObjectDB __instance)
        {
            var holder = new GameObject("LNE_Items"); holder.SetActive(false);
            foreach (var name in RacialPrefabs.Where(n => __instance.GetItemPrefab(n) == null))
            {
                var go = new GameObject(name); go.transform.SetParent(holder.transform, false);
                var key = name.Contains("Elf") ? "lne_elf" : "lne_orc";
                Localization.instance.AddWord(key, name.Contains("Elf") ? "Elf" : "Orc");
                go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + key;
                __instance.m_items.Add(go);
            }
            __instance.UpdateItemHashes();
        }
    }

    /// Shows a race on a character: its race parts are a child object named after the race's item.
    public class LNE_RaceVisualController : MonoBehaviour
    {
        public string m_race = "";
        public bool SetCharacterCreatorPreviewRace(string prefab)
        {
            if (!string.IsNullOrEmpty(prefab) && !LNE_RacialItems.RacialPrefabs.Contains(prefab)) return false;
            foreach (Transform c in transform.Cast<Transform>().ToList()) if (c.name.StartsWith("LNE_RaceVisual_")) Destroy(c.gameObject);
            m_race = prefab ?? "";
            if (m_race.Length > 0) new GameObject("LNE_RaceVisual_" + m_race).transform.SetParent(transform, false);
            return true;
        }
    }
}

/// Valheim Races: a config entry per race; dwarves are smaller, elves have a forced skin colour.
[BepInPlugin("valheim.races", "Valheim Races", "1.0.0")]
public class ValheimRacesPlugin : BaseUnityPlugin
{
    public class RaceConfig { public ConfigEntry<bool> Enabled; public string Name; }
    public static Dictionary<string, RaceConfig> Races = new Dictionary<string, RaceConfig>();
    public static ValheimRacesPlugin Instance;
    void Awake()
    {
        Instance = this; Races.Clear();
        foreach (var (id, name) in new[] { ("humano", "Human"), ("elfo", "Elf"), ("anao", "Dwarf"), ("orc", "Orc") })
            Races[id] = new RaceConfig { Name = name, Enabled = Config.Bind("Races", name, id != "orc", "") };
    }
    public string GetRaceName(string id) => Races.TryGetValue(id, out var r) ? r.Name : id;
    public static void ApplyRaceAttachmentsOnly(VisEquipment vis, string id, string variant)
    {
        foreach (Transform c in vis.transform.Cast<Transform>().ToList()) if (c.name == "VR_Attachments") Destroy(c.gameObject);
        if (id != "humano") new GameObject("VR_Attachments").transform.SetParent(vis.transform, false);
        vis.transform.localScale = Vector3.one * (id == "anao" ? 0.85f : 1f);
    }
    public static bool RaceUsesForcedSkin(string id) => id == "elfo";
    public static Vector3 GetRaceSkinColor(string id) => new Vector3(0.8f, 0.9f, 1f);
    public static void ChooseRace(Player p, string id) => p.GetComponent<ZNetView>().GetZDO().Set("ValheimRace", id);
}

namespace ValheimRacesFantasy
{
    [BepInPlugin("morgnar.valheimracesfantasy", "Valheim Races Fantasy", "1.0.0")]
    public class ValheimRacesFantasyPlugin : BaseUnityPlugin {}
    public static class RacesAPI
    {
        internal static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        { ["humano"] = "Human", ["elarien"] = "Elarien", ["umbrael"] = "Umbrael", ["durvani"] = "Durvani", ["eldoran"] = "Eldoran" };
        public static string[] GetAllRaces() => Names.Keys.ToArray();
        public static string GetRaceDisplayName(string id) => Names.TryGetValue(id, out var n) ? n : "";
    }
    public static class RaceRegistry { public static bool IsEnabled(string id) => id != "eldoran"; }
    public static class RaceIds
    {
        /// English aliases; an unknown name gives "".
        public static string Normalize(string id) => id == "elf" ? "elarien" : id == "dwarf" ? "durvani" : RacesAPI.Names.ContainsKey(id) ? id : "";
    }
    /// The race a character has; the visuals follow it.
    public class RaceTag : MonoBehaviour { public string m_race = ""; public void Set(string race, string variant) => m_race = race ?? ""; }
    /// Keeps the race's skin: Durvani are stone grey.
    public class RaceVisuals : MonoBehaviour
    {
        string m_shown = "";
        void LateUpdate()
        {
            var race = GetComponent<RaceTag>()?.m_race ?? "";
            if (race == m_shown) return;
            m_shown = race;
            if (race == "durvani") GetComponent<VisEquipment>()?.SetSkinColor(new Vector3(0.6f, 0.6f, 0.6f));
        }
    }
    public class RaceSkinArt : MonoBehaviour {}
}
