/*
 * Connects optional race mods loaded through the BepInEx chainloader, reaching each mod's types
 * and members only by reflection with string names, so a mod that is absent simply yields null
 * lookups and the static helpers skip it by checking Installed. Race codes take the form
 * prefix:id. Split picks the adapter from the prefix and lets that adapter normalize the id, and
 * nearly every public helper goes through it. All concatenates the races of every installed
 * adapter into one catalogue and caches it once it is non-empty. Apply, Clear and Colors catch
 * exceptions from the reflected calls and turn them into log lines and a false or empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // Ligação com os mods de raça de terceiros. São softdepends: se o mod não estiver instalado os
    // métodos simplesmente nunca correm.
    //
    // Os códigos de raça levam o prefixo do mod ("lne:", "vr:", "vrf:"); este ficheiro traduz ambos os
    // sentidos e oferece uma lista única para os escolher em qualquer parte.
    internal static class RaceMods
    {
        /// <summary>
        /// One selectable race: Key is the full prefixed code, Label the text shown, Mod the
        /// adapter that produced it, and Icon is filled only by the lne adapter.
        /// </summary>
        internal sealed class Race
        {
            public string Key;
            public string Label;
            public Sprite Icon;
            public RaceMod Mod;
        }

        /// <summary>
        /// Adapter contract: Races builds the catalogue, RaceOf reads the player's current race
        /// from a ZDO string under the mod's own key, and Apply and Clear change the NPC's
        /// GameObject.
        /// </summary>
        internal abstract class RaceMod
        {
            internal abstract string Id { get; }
            internal abstract string Name { get; }
            protected abstract string Guid { get; }

            internal abstract List<Race> Races();
            internal abstract string RaceOf(ZDO player);
            internal abstract bool Apply(GameObject npc, string id);
            internal abstract void Clear(GameObject npc);
            /// <summary>
            /// Checked live against the chainloader on every access; nothing is cached.
            /// </summary>
            internal bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

            /// <summary>
            /// Only successful lookups are stored, so a type missing now is searched for again on
            /// the next call.
            /// </summary>
            private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

            /// <summary>
            /// Searches the assembly of the mod's plugin instance, returning null when the plugin,
            /// its instance or the type is missing.
            /// </summary>
            protected Type T(string fullName)
            {
                if (_types.TryGetValue(fullName, out var t)) return t;
                var asm = Chainloader.PluginInfos.TryGetValue(Guid, out var p) && p.Instance != null
                    ? p.Instance.GetType().Assembly : null;
                // The false argument makes a missing type come back as null instead of throwing.
                t = asm?.GetType(fullName, false);
                if (t != null) _types[fullName] = t;
                return t;
            }

            // Cores: alguns mods, quando põem um componente novo no NPC, reaplicam a cor da raça.
            // Devolvem as cores com que o NPC ficou (ref), ou false se não dá.
            internal virtual bool Colors(GameObject npc, string id, ref Vector3 skin, ref Vector3 hair) { return false; }
            // O mesmo se o mod escrever a raça com outro nome ou o caso trocado.
            internal virtual bool Same(string a, string b)
            {
                // Both sides go through Normalize before a case-insensitive compare, so an adapter
                // that overrides only Normalize also gets matching of its alternate spellings.
                return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
            }
            // Se depois de aplicar a raça as cores da face têm de ser repostas (Colors).
            internal virtual bool FixColors { get { return false; } }
            // Só faz sentido para os que tinham apelidos: o daquele mod tem de ser a sua identidade canónica.
            internal virtual string Normalize(string id) { return id ?? ""; }
        }

        // --- Linejaeseras Race -------------------------------------------------------------------

        private sealed class LinejaeserasMod : RaceMod
        {
            internal override string Id => "lne";
            internal override string Name => "Linejaeseras Race";
            protected override string Guid => "Azathoth.LinejaeserasRace";

            private Type Controller => T("LinejaeserasRace.Systems.LNE_RaceVisualController");

            // As raças são os itens do kit racial do mod. Agrupa pelo nome traduzido para não repetir
            // a mesma raça.
            internal override List<Race> Races()
            {
                var list = new List<Race>();
                // RacialPrefabs is read as a static field and enumerated as strings, each one an
                // item prefab name looked up in ObjectDB.
                var names = AccessTools.Field(T("LinejaeserasRace.Systems.LNE_RacialItems"), "RacialPrefabs")
                    ?.GetValue(null) as System.Collections.IEnumerable;
                if (names == null || ObjectDB.instance == null) return list;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Shorter names come first, so when several prefabs share a translated label the
                // shortest one becomes the Key kept for that race; for prefabs "Abc" and "AbcX"
                // with one label, only "lne:Abc" is listed.
                foreach (string prefab in names.Cast<string>().OrderBy(n => n.Length))
                {
                    // Prefabs missing from ObjectDB or lacking an ItemDrop are skipped.
                    var shared = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    string label = QuestText.Loc(shared.m_name);
                    // The set ignores case, so labels differing only in case count as one race.
                    if (string.IsNullOrWhiteSpace(label) || !seen.Add(label)) continue;
                    list.Add(new Race { Key = Id + ":" + prefab, Label = label, Mod = this,
                        Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null });
                }
                return list;
            }

            internal override string RaceOf(ZDO player) { return Str(player, "LNE_CurrentRacePrefab"); }

            /// <summary>
            /// Two prefab names are the same race when they match ignoring case or, with ObjectDB
            /// loaded, when both items share the same m_name, so a saved key still matches a player
            /// using a different prefab for that item name.
            /// </summary>
            internal override bool Same(string a, string b)
            {
                if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
                if (ObjectDB.instance == null) return false;
                string x = ObjectDB.instance.GetItemPrefab(a)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                string y = ObjectDB.instance.GetItemPrefab(b)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                // Requiring x to be non-null keeps two unknown prefabs from matching through null
                // == null.
                return x != null && x == y;
            }

            internal override bool Apply(GameObject npc, string id)
            {
                var type = Controller;
                // The controller component is reused when present and added otherwise; without
                // VisEquipment nothing is touched.
                if (type == null || npc.GetComponent<VisEquipment>() == null) return false;
                var ctrl = npc.GetComponent(type) ?? npc.AddComponent(type);
                var m = AccessTools.Method(type, "SetCharacterCreatorPreviewRace");
                // Success needs the method to exist and return a boolean true; any other return
                // counts as failure.
                return m != null && m.Invoke(ctrl, new object[] { id }) is bool ok && ok;
            }

            internal override void Clear(GameObject npc)
            {
                var type = Controller;
                var ctrl = type != null ? npc.GetComponent(type) : null;
                if (ctrl != null)
                    AccessTools.Method(type, "SetCharacterCreatorPreviewRace")?.Invoke(ctrl, new object[] { "" });
            }
        }

        // --- Valheim Races -----------------------------------------------------------------------

        private sealed class ValheimRacesMod : RaceMod
        {
            internal override string Id => "vr";
            internal override string Name => "Valheim Races";
            protected override string Guid => "valheim.races";

            private const string Human = "humano";
            private Type RacesType => T("ValheimRacesPlugin");

            internal override List<Race> Races()
            {
                var list = new List<Race>();
                // A static dictionary keyed by race id whose values are the config objects checked
                // by Enabled.
                var dict = AccessTools.Field(RacesType, "Races")?.GetValue(null) as System.Collections.IDictionary;
                if (dict == null) return list;
                // Instance is tried as a field first, then as a property; if it or GetRaceName is
                // missing, the id itself becomes the label.
                var inst = AccessTools.Field(RacesType, "Instance")?.GetValue(null)
                           ?? AccessTools.Property(RacesType, "Instance")?.GetValue(null);
                var getName = AccessTools.Method(RacesType, "GetRaceName", new[] { typeof(string) });
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    // Non-string or empty keys and disabled entries are skipped.
                    if (!(e.Key is string id) || id.Length == 0 || !Enabled(e.Value)) continue;
                    string label = inst != null && getName != null ? getName.Invoke(inst, new object[] { id }) as string : null;
                    list.Add(new Race { Key = Id + ":" + id, Label = string.IsNullOrEmpty(label) ? id : label, Mod = this });
                }
                return list;
            }

            /// <summary>
            /// Reads cfg.Enabled.Value by reflection; anything that is not a bool, including a
            /// missing field, counts as enabled, so only an explicit false hides a race.
            /// </summary>
            private static bool Enabled(object cfg)
            {
                var entry = cfg != null ? AccessTools.Field(cfg.GetType(), "Enabled")?.GetValue(cfg) : null;
                var prop = entry != null ? AccessTools.Property(entry.GetType(), "Value")?.GetValue(entry) : null;
                return !(prop is bool b) || b;
            }

            internal override string RaceOf(ZDO player) { return Str(player, "ValheimRace"); }
            internal override bool Apply(GameObject npc, string id) { return Attach(npc, id); }
            /// <summary>
            /// Clearing attaches the Human id instead of removing anything, then sets localScale
            /// back to Vector3.one.
            /// </summary>
            internal override void Clear(GameObject npc) { Attach(npc, Human); npc.transform.localScale = Vector3.one; }

            /// <summary>
            /// Calls the static ApplyRaceAttachmentsOnly with the VisEquipment, the id and an empty
            /// third argument, and reports true whenever the call was made, because its return
            /// value is not read.
            /// </summary>
            private bool Attach(GameObject npc, string id)
            {
                var vis = npc.GetComponent<VisEquipment>();
                var method = AccessTools.Method(RacesType, "ApplyRaceAttachmentsOnly");
                if (vis == null || method == null) return false;
                method.Invoke(null, new object[] { vis, id, "" });
                return true;
            }

            /// <summary>
            /// Only races for which RaceUsesForcedSkin returns true give a result: skin becomes the
            /// Vector3 from GetRaceSkinColor and hair is left as passed in.
            /// </summary>
            internal override bool Colors(GameObject npc, string id, ref Vector3 skin, ref Vector3 hair)
            {
                var uses = AccessTools.Method(RacesType, "RaceUsesForcedSkin");
                var col = AccessTools.Method(RacesType, "GetRaceSkinColor");
                if (uses == null || col == null || !((uses.Invoke(null, new object[] { id })) is bool forced) || !forced)
                    return false;
                if (!(col.Invoke(null, new object[] { id }) is Vector3 c)) return false;
                skin = c; return true;
            }
        }

        // --- Valheim Races Fantasy ---------------------------------------------------------------

        private sealed class FantasyMod : RaceMod
        {
            internal override string Id => "vrf";
            internal override string Name => "Valheim Races Fantasy";
            /// <summary>
            /// The only adapter of the three that asks for a color repair, so NpcRace.Repair goes
            /// on to Colors only for vrf keys.
            /// </summary>
            internal override bool FixColors => true;
            protected override string Guid => "morgnar.valheimracesfantasy";

            private const string Human = "humano";
            private Type F(string name) { return T("ValheimRacesFantasy." + name); }
            /// <summary>
            /// Cached reflected Normalize method, looked up again on each call while it is still
            /// null.
            /// </summary>
            private MethodInfo _norm;
            // As cores com que o VisEquipment ficou depois de aplicar a raça.
            private static readonly FieldInfo VisSkin = AccessTools.Field(typeof(VisEquipment), "m_skinColor");
            private static readonly FieldInfo VisHair = AccessTools.Field(typeof(VisEquipment), "m_hairColor");

            internal override List<Race> Races()
            {
                var list = new List<Race>();
                var api = F("RacesAPI");
                var registry = F("RaceRegistry");
                // Anything other than a string[] from GetAllRaces leaves the list empty.
                var all = AccessTools.Method(api, "GetAllRaces")?.Invoke(null, null) as string[];
                if (all == null) return list;
                var label = AccessTools.Method(api, "GetRaceDisplayName");
                var enabled = AccessTools.Method(registry, "IsEnabled");
                foreach (string r in all)
                {
                    // A race is dropped only when IsEnabled exists and returns false.
                    if (enabled != null && enabled.Invoke(null, new object[] { r }) is bool on && !on) continue;
                    string lab = label?.Invoke(null, new object[] { r }) as string;
                    list.Add(new Race { Key = Id + ":" + r, Label = string.IsNullOrEmpty(lab) ? r : lab, Mod = this });
                }
                return list;
            }

            internal override string RaceOf(ZDO player)
            {
                // An empty stored race is reported as Human while the mod is installed, so a
                // player who never chose still matches a Human key; without the mod it stays
                // empty.
                string race = Normalize(Str(player, "VRF_Race"));
                return race.Length > 0 ? race : (Installed ? Human : "");
            }

            internal override string Normalize(string id)
            {
                // Trimmed and lower-cased first, so both the mod's Normalize and the switch below
                // see " ABC " as "abc".
                id = (id ?? "").Trim().ToLowerInvariant();
                if (_norm == null)
                {
                    var ids = F("RaceIds");
                    if (ids != null) _norm = AccessTools.Method(ids, "Normalize");
                }
                // The mod's result wins when it is a non-empty string; otherwise the built-in
                // aliases apply and any other id is returned lower-cased.
                if (_norm != null && _norm.Invoke(null, new object[] { id }) is string n && n.Length > 0) return n;
                switch (id)
                {
                    case "elfodaluz": return "elarien";
                    case "elfodassombras": return "umbrael";
                    case "anao": return "durvani";
                    case "filhosdafloresta": return "eldoran";
                }
                return id;
            }
            internal override bool Apply(GameObject npc, string id)
            {
                var tag = F("RaceTag");
                var visuals = F("RaceVisuals");
                var art = F("RaceSkinArt");
                // RaceTag, RaceVisuals and a VisEquipment are required; RaceSkinArt is optional.
                if (tag == null || visuals == null || npc.GetComponent<VisEquipment>() == null) return false;
                var t = npc.GetComponent(tag) ?? npc.AddComponent(tag);
                // If Set is missing the call is skipped silently and Apply still returns true.
                AccessTools.Method(tag, "Set")?.Invoke(t, new object[] { id, "" });
                // Components are added only when absent, so repeated Apply calls, as Colors makes,
                // do not stack duplicates.
                if (npc.GetComponent(visuals) == null) npc.AddComponent(visuals);
                if (art != null && npc.GetComponent(art) == null) npc.AddComponent(art);
                return true;
            }

            /// <summary>
            /// Reapplies the race, pushes the given colors into VisEquipment and reads back the
            /// stored m_skinColor and m_hairColor; Repair then writes to the ZDO only values that
            /// differ by more than 0.0004 in squared length, about 0.02 in distance.
            /// </summary>
            internal override bool Colors(GameObject npc, string id, ref Vector3 skin, ref Vector3 hair)
            {
                var vis = npc.GetComponent<VisEquipment>();
                if (vis == null || !Apply(npc, id)) return false;
                vis.SetSkinColor(skin);
                vis.SetHairColor(hair);
                if (VisSkin?.GetValue(vis) is Vector3 s) skin = s;
                if (VisHair?.GetValue(vis) is Vector3 hv) hair = hv;
                return true;
            }

            internal override void Clear(GameObject npc)
            {
                var tag = F("RaceTag");
                var t = tag != null ? npc.GetComponent(tag) : null;
                // Both Set arguments become empty and the added components stay on the NPC.
                if (t != null) AccessTools.Method(tag, "Set")?.Invoke(t, new object[] { "", "" });
            }
        }

        /// <summary>
        /// Unprefixed keys in Matches try the adapters in this order, and All lists their races in
        /// the same order.
        /// </summary>
        private static readonly RaceMod[] Mods = new RaceMod[]
        {
            new LinejaeserasMod(),
            new ValheimRacesMod(),
            new FantasyMod(),
        };

        /// <summary>
        /// Rebuilt on the next call whenever the cached list is empty.
        /// </summary>
        private static List<Race> _all;

        /// <summary>
        /// Filtered on each access, since Installed is checked live.
        /// </summary>
        internal static IEnumerable<RaceMod> Active { get { return Mods.Where(m => m.Installed); } }
        internal static bool Any { get { return Mods.Any(m => m.Installed); } }

        internal static List<Race> All()
        {
            if (_all != null && _all.Count > 0) return _all; // tenta outra vez enquanto as peças não carregam
            _all = new List<Race>();
            // A failing mod loses only its own races, with the error logged as a warning.
            foreach (var mod in Active)
            {
                try { _all.AddRange(mod.Races()); }
                catch (Exception e) { Plugin.Log.LogWarning("Raças do " + mod.Name + ": " + e.Message); }
            }
            return _all;
        }

        internal static void LogDetected()
        {
            var found = Active.Select(m => m.Name).ToList();
            if (found.Count > 0) Plugin.Log.LogInfo("Mods de raça encontrados: " + string.Join(", ", found) + ".");
        }

        /// <summary>
        /// Fails on null or empty keys, a missing or leading colon, an unknown prefix or an empty
        /// id; mod can be set even when false is returned, so callers test the result first. "VR:
        /// Abc " gives the vr adapter and id "Abc".
        /// </summary>
        private static bool Split(string key, out RaceMod mod, out string id)
        {
            mod = null;
            id = "";
            if (string.IsNullOrEmpty(key)) return false;
            int i = key.IndexOf(':');
            if (i <= 0) return false; // chave nua: não escolhe mod
            string prefix = key.Substring(0, i);
            mod = Mods.FirstOrDefault(x => string.Equals(x.Id, prefix, StringComparison.OrdinalIgnoreCase));
            id = key.Substring(i + 1).Trim();
            if (mod != null) id = mod.Normalize(id);
            return mod != null && id.Length > 0;
        }

        // Forma canónica de um código: o prefixo do mod e o nome da raça normalizado pelo mod; sem isto
        // o mesmo código escrito de duas formas seria um filtro diferente.
        internal static string Canon(string key)
        {
            RaceMod mod;
            string id;
            // Rebuilds the key with the adapter's lower-case Id, so "VR: Abc" becomes "vr:Abc";
            // keys Split rejects come back unchanged, with null turned into empty.
            return Split(key, out mod, out id) ? mod.Id + ":" + id : key ?? "";
        }

        // Uma lista de códigos separada por vírgulas, sem espaços nem itens vazios.
        internal static List<string> Keys(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// A canonical key missing from the catalogue falls back to its normalized id, and a key
        /// that cannot be split is returned as Canon left it.
        /// </summary>
        internal static string Label(string key)
        {
            key = Canon(key);
            var race = All().FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (race != null) return race.Label;
            if (!Split(key, out _, out string id)) return key;
            // Fora do catálogo do mod: o próprio nome da raça.
            return id;
        }

        internal static string Labels(string list)
        {
            // Each key is labelled separately and joined with a comma and a space.
            return string.Join(", ", Keys(list).Select(Label));
        }

        // A raça do jogador casa com algum item da lista? Com prefixo, pelo mod desse prefixo; sem
        // prefixo, por qualquer mod, pelo nome da raça ou pelo nome que se mostra.
        internal static bool Matches(ZDO player, string list)
        {
            if (player == null) return false;
            foreach (string k in Keys(list))
            {
                // A prefixed key tests only its own adapter; a miss moves on to the next key.
                if (Split(k, out var mod, out string id))
                {
                    string race = mod.RaceOf(player);
                    if (race.Length > 0 && mod.Same(race, id)) return true;
                    continue;
                }
                // A bare key, or one with an unknown prefix such as "xx:abc", is tried against
                // every adapter, installed or not, matching the raw race through Same or the label
                // shown for that race.
                foreach (var m in Mods)
                {
                    string race = m.RaceOf(player);
                    if (race.Length == 0) continue;
                    if (m.Same(race, k) || string.Equals(Label(m.Id + ":" + race), k, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        internal static bool LocalMatches(string list)
        {
            var p = Player.m_localPlayer;
            var view = p != null ? p.GetComponent<ZNetView>() : null;
            // False when there is no local player or its view is invalid.
            return view != null && view.IsValid() && Matches(view.GetZDO(), list);
        }

        internal static bool IsRaceCondition(string key)
        {
            // Either of two condition names is accepted once the key has passed through
            // QuestFiles.Key.
            string normalized = QuestFiles.Key(key);
            return normalized == "raca" || normalized == "race";
        }

        internal static string Toggle(string list, string key)
        {
            key = Canon(key);
            // Entries are canonicalized and de-duplicated first, so toggling "vr:a" on "VR:
            // a,vr:a" removes both forms and returns an empty string.
            var l = Keys(list).Select(Canon).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Removes the key when present, ignoring case, otherwise appends it at the end.
            if (l.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) == 0) l.Add(key);
            return string.Join(",", l);
        }

        // Aplica a raça ao NPC. Se as cores da face têm de ser repostas depois, diz-o FixColors.
        internal static bool Apply(GameObject npc, string key)
        {
            RaceMod mod;
            string id;
            // Unsplittable keys and mods not loaded fail quietly, and exceptions from the adapter
            // are logged as warnings and also give false.
            if (!Split(key, out mod, out id) || !mod.Installed) return false;
            try { return mod.Apply(npc, id); }
            catch (Exception e) { Plugin.Log.LogWarning("Raça " + key + " no NPC: " + e.Message); return false; }
        }

        internal static void Clear(GameObject npc, string key)
        {
            RaceMod mod;
            string id;
            if (!Split(key, out mod, out id) || !mod.Installed) return;
            // Only the adapter matters here; each one clears the race state on the NPC without
            // using the id.
            try { mod.Clear(npc); }
            catch (Exception e) { Plugin.Log.LogDebug("Tirar raça " + key + " do NPC: " + e.Message); }
        }

        internal static bool FixColors(string key)
        {
            RaceMod mod;
            string id;
            return Split(key, out mod, out id) && mod.Installed && mod.FixColors;
        }

        // Deixa o mod repor as cores da raça no NPC; devolve em skin/hair as cores com que ficou.
        internal static bool Colors(GameObject npc, string key, ref Vector3 skin, ref Vector3 hair)
        {
            RaceMod mod;
            string id;
            // A null NPC fails here before any adapter runs.
            if (npc == null || !Split(key, out mod, out id) || !mod.Installed) return false;
            try { return mod.Colors(npc, id, ref skin, ref hair); }
            catch (Exception e) { Plugin.Log.LogDebug("Cores da raça " + key + ": " + e.Message); return false; }
        }

        /// <summary>
        /// A null from GetString becomes empty, so callers can test Length directly.
        /// </summary>
        private static string Str(ZDO z, string key) { return z.GetString(key, "") ?? ""; }
    }
}
