/*
 * Keeps the Valheim minimap's pins in step with client state. On a 1.5-second throttle, Update
 * refreshes NPC quest markers, party and guild member arrows, territories, hunts and war zones,
 * the current quest target and exploration objectives, and removes pins that no longer apply. Each
 * category keeps its own collection of the pins it added, so it can remove exactly those pins;
 * territories and hunts are rebuilt only when Client.Version changes. Icons are drawn procedurally
 * into 64x64 sprites and cached by colour. Every pin is created through NewPin, which calls
 * Minimap.AddPin by reflection, while the static TintMembers recolours and rotates member pins and
 * the game's own player pins by player name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Marcadores dos NPCs no mapa: só quem tem missão em andamento (âmbar) ou
    // pronta pra entregar (dourado) ganha pino.
    internal class MapMarkers : MonoBehaviour
    {
        /// <summary>
        /// NPC pins keyed by NPC uid; each entry remembers the mark and position it was drawn with,
        /// so an NPC whose mark and position are unchanged keeps its existing pin.
        /// </summary>
        private readonly Dictionary<string, PinEntry> _pins = new Dictionary<string, PinEntry>();
        private readonly List<Minimap.PinData> _territories = new List<Minimap.PinData>();
        /// <summary>
        /// Besides hunt targets, this list also holds the war zone, banner and control point pins,
        /// and all of them are removed and rebuilt together.
        /// </summary>
        private readonly List<Minimap.PinData> _hunts = new List<Minimap.PinData>();
        /// <summary>
        /// Client.Version that the territory pins were last built from; it is set back to -1
        /// whenever the list is emptied, so the next version check rebuilds the pins instead of
        /// keeping an empty list.
        /// </summary>
        private int _territoryVersion = -1;
        private int _huntVersion = -1;
        internal static Color? GuildTint;     // tinge o marcador do próprio jogador na cor da guilda
        /// <summary>
        /// These member collections are static because the static TintMembers reads PinNames;
        /// Update clears them when the minimap instance changes.
        /// </summary>
        private static readonly List<Minimap.PinData> Members = new List<Minimap.PinData>(); // pinos dos membros da guilda
        private static readonly List<Minimap.PinData> PartyPins = new List<Minimap.PinData>();
        private static readonly HashSet<string> PartyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each guild position's name to its Guest flag, which ColorsFor uses to pick guest
        /// colours.
        /// </summary>
        private static readonly Dictionary<string, bool> GuildNames =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Links each member pin added here to the raw player name, because the pin label may be
        /// styled or carry a guest suffix and so cannot serve for colour or yaw lookups.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, string> PinNames = new Dictionary<Minimap.PinData, string>();
        /// <summary>
        /// Reflection handle on the game's private list of pins for nearby players; when the handle
        /// is null or the value is not a list, the code reading it skips that part.
        /// </summary>
        private static readonly FieldInfo PlayerPins = AccessTools.Field(typeof(Minimap), "m_playerPins");
        internal static readonly Color PartyColor = new Color(0.55f, 0.95f, 0.45f);
        /// <summary>
        /// Rebuilt on each full Update pass: NPCs marked Ready or Talk come first, then
        /// UpdateObjectives appends the open exploration goals.
        /// </summary>
        internal static readonly List<KeyValuePair<Vector3, string>> QuestPoints =
            new List<KeyValuePair<Vector3, string>>();             // missões em andamento (aviso de zona)
        /// <summary>
        /// Keys have the form "questId#objectiveIndex".
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> _objectives = new Dictionary<string, Minimap.PinData>();
        private Minimap.PinData _questPin;
        internal static Vector3? QuestTarget;
        internal static string QuestTargetName = "";
        private Vector3? _questPinPos;
        private Minimap _minimap;
        /// <summary>
        /// Time of the next refresh; it starts at 0, so the first Update runs at once.
        /// </summary>
        private float _next;
        /// <summary>
        /// The AddPin overload found by NewPin, cached once and shared by every caller.
        /// </summary>
        private static MethodInfo _addPin;
        /// <summary>
        /// Sprite cache keyed by icon kind plus the hex RGB of its colours; alpha is not part of
        /// the key, so colours that differ only in alpha share one sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// The game's own sprite for each player marker Image, recorded the first time that Image
        /// is seen, so the marker can be restored when the guild tint is off.
        /// </summary>
        private static readonly Dictionary<Image, Sprite> MarkerOriginal = new Dictionary<Image, Sprite>();
        private static readonly Color Outline = new Color(0.08f, 0.06f, 0.05f);
        private static readonly Color Neutral = new Color(0.93f, 0.90f, 0.82f);
        private static readonly Dictionary<string, float> Yaws = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Remembers which pin was drawn for an NPC and from which mark and position.
        /// </summary>
        private class PinEntry
        {
            public Minimap.PinData Pin;
            public Client.Mark Mark;
            public Vector3 Pos;
        }

        /// <summary>
        /// Runs once per frame but works at most every 1.5 s. It resets all tracking when the
        /// minimap object is replaced, tears everything down when a precondition fails, then syncs
        /// the NPC pins before calling the other updaters.
        /// </summary>
        private void Update()
        {
            if (Time.time < _next)
                return;

            _next = Time.time + 1.5f;

            // A reference comparison, so this also fires when a new map replaces an old one, not
            // only when the map goes from absent to present.
            if (Minimap.instance != _minimap)
            {
                // Logout, reconexão, login derrubaram o mapa anterior: os pinos
                // guardados até tentavam removê-lo e morriam com NRE.
                _pins.Clear();
                Members.Clear();
                PartyPins.Clear();
                PinNames.Clear();
                _territories.Clear();
                _territoryVersion = -1;
                _hunts.Clear();
                _huntVersion = -1;
                _questPin = null;
                _questPinPos = null;
                _objectives.Clear();
                _minimap = Minimap.instance;
            }

            // When any of these checks fails (no map, no local player, client not ready, or
            // markers turned off), Clear removes every pin added here, on each pass.
            if (_minimap == null || Player.m_localPlayer == null || !Client.Ready || !Plugin.ShowMapMarkers.Value)
            {
                Clear();
                return;
            }

            // Collects the uids that should still have a pin this pass; any tracked uid not in it
            // is removed after the loop.
            var seen = new HashSet<string>();
            QuestPoints.Clear();
            foreach (var npc in Client.Npcs)
            {
                var mark = Client.MarkFor(npc.uid, npc.name, npc.function, npc.QuestIds);
                if (mark == Client.Mark.None || mark == Client.Mark.Available)
                    continue;   // sem missão ou só com missão disponível: nem marcam
                seen.Add(npc.uid);
                var pos = new Vector3(npc.x, npc.y, npc.z);
                // Only Ready and Talk NPCs count as zone warning points; InProgress NPCs get a pin
                // but no warning point.
                if (mark == Client.Mark.Ready || mark == Client.Mark.Talk)
                    QuestPoints.Add(new KeyValuePair<Vector3, string>(pos, npc.name));

                // TryGetValue sets entry to null when the uid is absent, which the null check
                // below relies on.
                if (_pins.TryGetValue(npc.uid, out var entry) && entry.Mark == mark && entry.Pos == pos)
                    continue;

                if (entry != null)
                    Remove(entry);

                // Icon maps InProgress to the progress sprite and every other mark reaching here
                // (Ready, Talk) to the ready sprite.
                var pin = AddPin(pos, npc.name, Icon(mark), Minimap.PinType.Icon3);
                // On failure nothing is stored, so the uid has no entry and the next pass tries to
                // add it again.
                if (pin != null)
                    _pins[npc.uid] = new PinEntry { Pin = pin, Mark = mark, Pos = pos };
            }

            // The keys are copied with ToList because removing from a dictionary while enumerating
            // it throws.
            foreach (var uid in _pins.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                Remove(_pins[uid]);
                _pins.Remove(uid);
            }

            // UpdateObjectives must run after the NPC loop, because it appends to the QuestPoints
            // list that the loop cleared and refilled.
            UpdateGuildTint();
            UpdateMembers();
            UpdateTerritories();
            UpdateHunts();
            UpdateQuestPin();
            UpdateObjectives();
        }

        // Metas das missões de exploração: um pino com o ícone de pronto no local,
        // rótulo "<alvo> (<missão>)". Também entram nos pontos de aviso de zona.
        private void UpdateObjectives()
        {
            // Only x and z of an objective are used, with y set to 0; for example, objective 2 of
            // quest "q1" gets the key "q1#2".
            var wanted = new Dictionary<string, KeyValuePair<Vector3, string>>();   // chave+pos — cobre até o mesmo local em duas missões
            foreach (var q in Client.Quests)
                if (!q.isEvent && Client.IsActive(q))
                    for (var i = 0; i < q.objectives.Count; i++)
                    {
                        var o = q.objectives[i];
                        // An objective gets a pin only if it is of the explore kind, not yet done,
                        // and already unlocked.
                        if (!o.IsExplore || Client.Done(q, i) || !Client.Unlocked(q, i))
                            continue;
                        var label = string.IsNullOrEmpty(o.target)
                            ? QuestText.Loc(q.title)
                            : o.target + " (" + QuestText.Loc(q.title) + ")";
                        wanted[q.id + "#" + i] = new KeyValuePair<Vector3, string>(new Vector3(o.x, 0f, o.z), label);
                    }
            QuestPoints.AddRange(wanted.Values);
            // Pins whose key is no longer wanted are removed; ToList snapshots the keys first so
            // the dictionary can be edited inside the loop.
            foreach (var key in _objectives.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                if (_objectives[key] != null)
                    _minimap.RemovePin(_objectives[key]);
                _objectives.Remove(key);
            }
            // Keys that already have a pin are left as they are; only new keys get a pin.
            foreach (var w in wanted)
                if (!_objectives.ContainsKey(w.Key))
                {
                    var pin = AddPin(w.Value.Key, w.Value.Value, Assets.MarkReady, Minimap.PinType.Icon3);
                    if (pin != null)
                        _objectives[w.Key] = pin;
                }
        }

        /// <summary>
        /// Rebuilds all hunt and war pins, but only when Client.Version differs from the version
        /// used at the last build.
        /// </summary>
        private void UpdateHunts()
        {
            if (_huntVersion == Client.Version)
                return;
            _huntVersion = Client.Version;

            foreach (var p in _hunts)
                if (p != null)
                    _minimap.RemovePin(p);
            _hunts.Clear();

            foreach (var hunt in Client.ActiveHunts)
            {
                var label = Translations.Get("hunt_wanted") + ": " + QuestText.CreatureName(hunt.prefab);
                var pin = AddPin(new Vector3(hunt.x, hunt.y, hunt.z), label, TargetIcon(new Color(1f, 0.3f, 0.22f)), Minimap.PinType.Icon3);
                if (pin != null)
                    _hunts.Add(pin);
            }

            // Guerra: zona de cerco + bandeiras dos dois lados + pontos de controle (no mapa, vista de longe).
            foreach (var w in Client.MyWarZones)
            {
                var pin = AddPin(new Vector3(w.zoneX, 0f, w.zoneZ), Translations.F("war_zone_pin", w.attackerName, w.defenderName), TargetIcon(new Color(1f, 0.55f, 0.15f)), Minimap.PinType.Icon3);
                if (pin != null) _hunts.Add(pin);

                // Side 1 reads the attacker banner fields and side 2 the defender ones.
                foreach (var side in new[] { 1, 2 })
                {
                    var bx = side == 1 ? w.aBannerX : w.dBannerX;
                    var bz = side == 1 ? w.aBannerZ : w.dBannerZ;
                    // A banner whose coordinates are both exactly zero gets no pin.
                    if (bx == 0f && bz == 0f) continue;
                    var bannerPin = AddPin(new Vector3(bx, 0f, bz), Translations.F("war_banner_pin", w.SideName(side)), TargetIcon(WarHud.SideColor(w, side)), Minimap.PinType.Icon3);
                    if (bannerPin != null) _hunts.Add(bannerPin);
                }

                // A null points list is skipped; point labels are numbered from 1, so points[0]
                // shows as point 1.
                for (var i = 0; w.points != null && i < w.points.Count; i++)
                {
                    var p = w.points[i];
                    // Owner 0 shows the "free" label in a near-white colour; any other owner uses
                    // that side's name and colour.
                    var owner = p.owner == 0 ? Translations.Get("war_point_free") : w.SideName(p.owner);
                    var c = p.owner == 0 ? new Color(0.92f, 0.92f, 0.88f) : WarHud.SideColor(w, p.owner);
                    var pointPin = AddPin(new Vector3(p.x, 0f, p.z), Translations.F("war_point_pin", i + 1, owner), TargetIcon(c), Minimap.PinType.Icon3);
                    if (pointPin != null) _hunts.Add(pointPin);
                }
            }
        }

        /// <summary>
        /// Moves the single quest target pin whenever QuestTarget changes, including to or from
        /// null.
        /// </summary>
        private void UpdateQuestPin()
        {
            // Lifted nullable equality: two nulls count as equal and return early, while null
            // against a value counts as different.
            if (QuestTarget == _questPinPos)
                return;

            if (_questPin != null)
                _minimap.RemovePin(_questPin);
            _questPin = null;
            // The target is stored even when it is null, so a later pass with no target returns
            // early instead of redrawing.
            _questPinPos = QuestTarget;
            if (QuestTarget.HasValue)
                // Alvo da missão: mesmo ícone de NPC com missão disponível.
                _questPin = AddPin(QuestTarget.Value, QuestTargetName, Assets.MarkAvailable, Minimap.PinType.Icon3);
        }

        /// <summary>
        /// Builds a pin for each placed territory the player may see. When the option is off, it
        /// clears them on every pass.
        /// </summary>
        private void UpdateTerritories()
        {
            if (!Plugin.ShowTerritoriesOnMap.Value)
            {
                ClearTerritories();
                return;
            }
            if (_territoryVersion == Client.Version)
                return;             // sem mudança: mantém os pinos no lugar
            ClearTerritories();
            _territoryVersion = Client.Version;

            foreach (var t in Client.Territories.Where(t => t.placed && VisibleOnMap(t)))
            {
                // Admin zones are labelled by name alone; every other territory gets "name
                // (owner)".
                var name = t.adminZone ? t.name : t.name + " (" + t.ownerName + ")";
                // The null icon leaves the game's default Icon4 sprite, because NewPin sets m_icon
                // only when an icon is given.
                var pin = AddPin(new Vector3(t.x, t.y, t.z), name, null, Minimap.PinType.Icon4);
                if (pin != null)
                    _territories.Add(pin);
            }
        }

        // O próprio e os da guilda sempre aparecem; os outros, só pra administradores.
        internal static bool VisibleOnMap(TerritoryData t) =>
            t.adminZone || Client.IsAdmin || t.ownerId == Client.MyId || t.guildIds.Contains(Client.MyId);

        /// <summary>
        /// Removes territory pins when a map is present, and always empties the list and resets the
        /// version.
        /// </summary>
        private void ClearTerritories()
        {
            if (_minimap != null)
                foreach (var p in _territories)
                    if (p != null)
                        _minimap.RemovePin(p);
            _territories.Clear();
            _territoryVersion = -1;
        }

        /// <summary>
        /// Recomputes GuildTint each pass and swaps the sprite of both game player markers between
        /// the tinted OwnIcon and the recorded original.
        /// </summary>
        private void UpdateGuildTint()
        {
            // A tint exists only when the option is on, the player has a guild, and its colour
            // string parses as an HTML colour such as "#RRGGBB".
            Color? tint = null;
            if (Plugin.ShowGuildOnMap.Value && Client.MyGuild != null
                && ColorUtility.TryParseHtmlString(Client.MyGuild.color, out var c))
                tint = c;
            GuildTint = tint;

            var t = Traverse.Create(_minimap);
            foreach (var name in new[] { "m_smallMarker", "m_largeMarker" })
            {
                var rt = t.Field(name).GetValue<RectTransform>();
                if (rt == null)
                    continue;
                // Uses the Image on the marker itself, or else the first one among its children,
                // counting inactive ones.
                var img = rt.GetComponent<Image>() ?? rt.GetComponentInChildren<Image>(true);
                if (img == null)
                    continue;
                // Recorded only once, so the original stays the game's sprite even after this code
                // has swapped it.
                if (!MarkerOriginal.ContainsKey(img))
                    MarkerOriginal[img] = img.sprite;

                var wanted = tint.HasValue ? OwnIcon(tint.Value) : MarkerOriginal[img];
                if (img.sprite != wanted)
                    img.sprite = wanted;
                if (img.color != Color.white)
                    img.color = Color.white;   // desfaz tintagens antigas que amarelaram tudo
            }
        }

        // Seta de um marcador de membro: contorno escuro fino, metade esquerda na
        // cor de detalhe e a direita na cor principal do grupo.
        private static Sprite PinIcon(Color main, Color detail)
        {
            // Both colours are in the key, so each main/detail pair gets its own cached sprite.
            var key = "pin|" + ColorUtility.ToHtmlStringRGB(main) + "|" + ColorUtility.ToHtmlStringRGB(detail);
            if (Icons.TryGetValue(key, out var cached) && cached != null)
                return cached;

            // Coordinates are in the 64x64 texture, with y running up: the tip sits at (32,62) and
            // the notch at (32,18). The inner arrow is inset, so the band between the two polygons
            // becomes the dark outline.
            var outer = new[] { new Vector2(32, 62), new Vector2(58, 4), new Vector2(32, 18), new Vector2(6, 4) };
            var inner = new[] { new Vector2(32, 53), new Vector2(50, 12), new Vector2(32, 24), new Vector2(14, 12) };
            var sprite = Draw(key, (x, y) =>
                Inside(inner, x, y) ? (x < 32 ? detail : main) :
                Inside(outer, x, y) ? Outline : Color.clear);
            Icons[key] = sprite;
            return sprite;
        }

        // Seta do próprio jogador com auréola branca, na cor da guilda.
        private static Sprite OwnIcon(Color color)
        {
            var key = "own|" + ColorUtility.ToHtmlStringRGB(color);
            if (Icons.TryGetValue(key, out var cached) && cached != null)
                return cached;

            // Three nested arrows, each slightly smaller than the last: a dark frame, a white halo
            // inside it, and the guild-coloured fill innermost.
            var frame = new[] { new Vector2(32, 63.5f), new Vector2(60.5f, 2), new Vector2(32, 16), new Vector2(3.5f, 2) };
            var white = new[] { new Vector2(32, 60), new Vector2(57, 5), new Vector2(32, 19), new Vector2(7, 5) };
            var inner = new[] { new Vector2(32, 49), new Vector2(48, 14), new Vector2(32, 26), new Vector2(16, 14) };
            var sprite = Draw(key, (x, y) =>
                Inside(inner, x, y) ? color :
                Inside(white, x, y) ? Color.white :
                Inside(frame, x, y) ? Outline : Color.clear);
            Icons[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Lerps 40% toward white; PartyColor (0.55, 0.95, 0.45) becomes (0.73, 0.97, 0.67).
        /// </summary>
        private static Color Light(Color c)
        {
            return Color.Lerp(c, Color.white, 0.4f);
        }
        /// <summary>
        /// Crosshair sprite: an outer ring, a centre dot and four axis ticks, all in the given
        /// colour over a dark outline.
        /// </summary>
        internal static Sprite TargetIcon(Color color)
        {
            var key = "target|" + ColorUtility.ToHtmlStringRGB(color);
            if (Icons.TryGetValue(key, out var cached) && cached != null)
                return cached;
            var sprite = Draw(key, (x, y) =>
            {
                // Traced at (52,32): the distance is 20, which misses the ring (21 to 28), but y
                // is within 3 of the axis, so it is a tick and takes the colour.
                var d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                var ticks = (Mathf.Abs(x - 32) < 3 || Mathf.Abs(y - 32) < 3) && d < 30;
                var circle = (d > 21 && d < 28) || d < 7;
                // Each outline band is about 2.5 px wider than the coloured shape it surrounds, so
                // a thin dark edge shows around the ring, dot and ticks.
                var frame = (d > 18.5f && d < 30.5f) || d < 9.5f || ((Mathf.Abs(x - 32) < 5 || Mathf.Abs(y - 32) < 5) && d < 31);
                if (circle || ticks)
                    return color;
                return frame ? Outline : Color.clear;
            });
            Icons[key] = sprite;
            return sprite;
        }

        // 2x2 amostragem no antialiasing do desenho.
        private static Sprite Draw(string name, Func<float, float, Color> at)
        {
            // A 64x64 RGBA texture without mipmaps; Clamp keeps bilinear filtering from bleeding
            // one edge into the opposite one.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[64 * 64];
            for (var py = 0; py < 64; py++)
                for (var px = 0; px < 64; px++)
                {
                    var sum = Color.clear;
                    for (var sy = 0; sy < 2; sy++)
                        for (var sx = 0; sx < 2; sx++)
                        {
                            // Samples at offsets 0.25 and 0.75 inside the pixel, giving four
                            // evenly spaced points.
                            var c = at(px + 0.25f + sx * 0.5f, py + 0.25f + sy * 0.5f);
                            // Colours are premultiplied by alpha before summing, so transparent
                            // samples add nothing to the colour.
                            sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                        }

                    var alpha = sum.a / 4f;
                    // Example: two opaque red samples and two clear ones sum to (2,0,0,2), giving
                    // alpha 0.5 and colour 2/2 = 1, so the pixel is (1,0,0,0.5). A plain average
                    // would have darkened the edge toward the black of Color.clear.
                    pixels[py * 64 + px] = alpha <= 0 ? Color.clear : new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, alpha);
                }

            tex.SetPixels(pixels);
            tex.Apply();
            // The pivot is the centre, at 100 pixels per unit.
            var sprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "ValheimNPCs_" + name;
            return sprite;
        }

        /// <summary>
        /// Even-odd test: it flips the result for each polygon edge that a horizontal ray from
        /// (x,y) toward +x crosses, so an odd count means inside.
        /// </summary>
        private static bool Inside(Vector2[] poly, float x, float y)
        {
            var inside = false;
            // The division only runs when the edge's endpoints lie on opposite sides of y, so
            // their y values differ and the divisor is never zero.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > y) != (poly[j].y > y) &&
                    x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Gives a member pin the split arrow sprite and turns it to the player's facing.
        /// </summary>
        private static void Paint(Minimap.PinData p, Color main, Color detail, string name)
        {
            // Pins whose UI element has not been created yet are skipped; the next TintMembers
            // call paints them.
            if (p?.m_iconElement == null)
                return;
            var sprite = PinIcon(main, detail);
            if (p.m_iconElement.sprite != sprite)
                p.m_iconElement.sprite = sprite;
            // Set to white so the sprite's own colours show unchanged.
            p.m_iconElement.color = Color.white;
            var yaw = YawOf(name);
            // Unity yaw turns clockwise when viewed from above, while a positive z rotation turns
            // a UI element counterclockwise, hence the minus sign.
            p.m_iconElement.rectTransform.localRotation = yaw.HasValue
                ? Quaternion.Euler(0, 0, -yaw.Value)   // girando o sprite "para" o rosto do membro do grupo
                : Quaternion.identity;
        }

        /// <summary>
        /// Names with no stored yaw return null, which leaves the arrow unrotated.
        /// </summary>
        private static float? YawOf(string name) =>
            name != null && Yaws.TryGetValue(name, out var yaw) ? (float?)yaw : null;

        // Guarda pra onde cada um encara: o que o servidor mandou pros membros da
        // guilda e do grupo e, pros jogadores por perto, o ângulo do render local.
        private static void FillYaws()
        {
            // The loops run in order, so later ones overwrite earlier ones: party overrides guild,
            // and nearby rendered players override both.
            Yaws.Clear();
            foreach (var m in Client.GuildPositions)
                if (!string.IsNullOrEmpty(m.Name))
                    Yaws[m.Name] = m.Yaw;
            foreach (var m in Client.Party)
                if (!string.IsNullOrEmpty(m.Name))
                    Yaws[m.Name] = m.Yaw;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && pl != Player.m_localPlayer)
                    Yaws[pl.GetPlayerName()] = pl.transform.eulerAngles.y;   // render local: mais suave que o update de rede
        }

        // Cores do marcador por grupo: convidado da guilda usa a cor da guilda com
        // detalhe do grupo; membro do grupo, a cor do grupo; membro da guilda, a cor
        // da guilda. Retorna false pra quem não faz parte de nenhum.
        private static bool ColorsFor(string name, bool guest, out Color main, out Color detail)
        {
            // The out values must be assigned even on the false path.
            main = detail = Color.white;
            // The guest check comes first, so a guild guest who is also in the party gets the
            // guild colour with a party detail.
            if (guest && GuildTint != null)
            {
                main = GuildTint.Value;
                detail = PartyColor;
                return true;
            }
            if (PartyNames.Contains(name))
            {
                main = PartyColor;
                detail = Light(PartyColor);
                return true;
            }
            if (GuildTint != null && GuildNames.ContainsKey(name))
            {
                main = GuildTint.Value;
                detail = Light(GuildTint.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Paints every member pin tracked in PinNames, then every game player pin; game pins for
        /// players in no group get the neutral colours.
        /// </summary>
        internal static void TintMembers()
        {
            FillYaws();
            foreach (var kv in PinNames)
                if (ColorsFor(kv.Value, GuildNames.TryGetValue(kv.Value, out var g) && g, out var main, out var detail))
                    Paint(kv.Key, main, detail, kv.Value);
            // If the game's pin list cannot be read, only the pins tracked here are painted.
            if (Minimap.instance == null || !(PlayerPins?.GetValue(Minimap.instance) is List<Minimap.PinData> list))
                return;
            foreach (var p in list)
                if (p != null && !string.IsNullOrEmpty(p.m_name))
                {
                    var guest = GuildNames.TryGetValue(p.m_name, out var g) && g;
                    if (ColorsFor(p.m_name, guest, out var main, out var detail))
                        Paint(p, main, detail, p.m_name);
                    else
                        Paint(p, Neutral, Light(Neutral), p.m_name);   // jogador sem grupo pinta num neutro, sem herdar a seta do Valheim
                }
        }

        /// <summary>
        /// Rebuilds all member pins each pass: everything is removed, then names are read again
        /// from Party and GuildPositions.
        /// </summary>
        private void UpdateMembers()
        {
            ClearMembers();
            PartyNames.Clear();
            GuildNames.Clear();
            // With the option off, both name sets stay empty and GuildTint is null, so TintMembers
            // paints every game player pin neutral.
            if (!Plugin.ShowGuildOnMap.Value)
                return;

            foreach (var m in Client.Party)
                if (m.Id != Client.MyId)
                    PartyNames.Add(m.Name);
            foreach (var m in Client.GuildPositions)
                GuildNames[m.Name] = m.Guest;
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Já no alcance do Valheim: usa o pino do próprio jogo (TintMembers
            // pinta e vira a seta).
            var vanilla = PlayerPins?.GetValue(_minimap) as List<Minimap.PinData>;
            if (vanilla != null)
                foreach (var p in vanilla)
                    if (p != null && !string.IsNullOrEmpty(p.m_name) && p.m_pos != Vector3.zero)
                        visible.Add(p.m_name);

            // Names are added to visible, so a party member who is also in the guild does not get
            // a second pin in the guild loop.
            foreach (var m in Client.Party)   // primeiro o grupo, ganha a cor própria
                if (m.Id != Client.MyId && m.Online && m.HasPos && !visible.Contains(m.Name))
                {
                    visible.Add(m.Name);
                    // The label is styled, but PinNames keeps the raw name; the null icon keeps
                    // the game's player sprite until Paint replaces it.
                    var pin = AddPin(m.Pos, Client.Styled(m.Name), null, Minimap.PinType.Player);
                    if (pin != null)
                    {
                        PartyPins.Add(pin);
                        PinNames[pin] = m.Name;
                    }
                }

            // Guild pins are drawn only when the player has a guild; party pins above do not need
            // one.
            if (Client.MyGuild == null)
                return;

            foreach (var m in Client.GuildPositions)
                if (!visible.Contains(m.Name))
                {
                    // Guests get a short translated suffix after their name.
                    var label = m.Guest ? Client.Styled(m.Name) + " (" + Translations.Get("g_guest_short") + ")" : Client.Styled(m.Name);
                    var pin = AddPin(m.Pos, label, null, Minimap.PinType.Player);
                    if (pin != null)
                    {
                        Members.Add(pin);
                        PinNames[pin] = m.Name; // TintMembers tinge com a cor da guilda
                    }
                }
        }

        /// <summary>
        /// Pins are removed only when a map exists, but the lists are emptied in every case, so
        /// nothing stale carries over.
        /// </summary>
        private void ClearMembers()
        {
            if (_minimap != null)
                foreach (var p in Members)
                    if (p != null)
                        _minimap.RemovePin(p);
            if (_minimap != null)
                foreach (var p in PartyPins)
                    if (p != null)
                        _minimap.RemovePin(p);
            Members.Clear();
            PartyPins.Clear();
            // Cleared along with the pin lists, so TintMembers never paints pins that were
            // removed.
            PinNames.Clear();
        }

        private void OnDestroy()
        {
            // Takes every pin this component added off the map when the component is destroyed.
            Clear();
        }

        /// <summary>
        /// Removes and forgets every pin category; hunt and war pins also get their version reset
        /// so they are rebuilt later.
        /// </summary>
        private void Clear()
        {
            foreach (var e in _pins.Values)
                Remove(e);
            _pins.Clear();

            ClearMembers();
            ClearTerritories();
            // Without a map the pins are not removed, but the list is still emptied.
            foreach (var p in _hunts)
                if (p != null && _minimap != null)
                    _minimap.RemovePin(p);
            _hunts.Clear();
            _huntVersion = -1;
            if (_questPin != null && _minimap != null)
                _minimap.RemovePin(_questPin);
            _questPin = null;
            _questPinPos = null;
            foreach (var p in _objectives.Values)
                if (p != null && _minimap != null)
                    _minimap.RemovePin(p);
            _objectives.Clear();
        }

        /// <summary>
        /// Ignores a missing map, a null entry and an entry without a pin.
        /// </summary>
        private void Remove(PinEntry e)
        {
            if (_minimap != null && e?.Pin != null)
                _minimap.RemovePin(e.Pin);
        }

        /// <summary>
        /// Available maps to the available sprite, InProgress to the progress sprite, and anything
        /// else to the ready sprite.
        /// </summary>
        private static Sprite Icon(Client.Mark m) => m == Client.Mark.Available
            ? Assets.MarkAvailable
            : (m == Client.Mark.InProgress ? Assets.MarkProgress : Assets.MarkReady);

        // AddPin muda de assinatura entre versões do jogo: usa o overload mais
        // completo que houver, preenchendo os parâmetros pelo nome.
        private Minimap.PinData AddPin(Vector3 pos, string name, Sprite icon, Minimap.PinType type) =>
            NewPin(_minimap, pos, name, icon, type);

        // Cria um pino e põe o ícone.
        internal static Minimap.PinData NewPin(Minimap map, Vector3 pos, string name, Sprite icon, Minimap.PinType type)
        {
            // Without a map there is nothing to add to, so it returns null, as every failure path
            // here does.
            if (map == null)
                return null;
            try
            {
                // Chooses the public AddPin overload with the most parameters and caches it for
                // every later call.
                if (_addPin == null)
                    _addPin = typeof(Minimap).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "AddPin")
                        .OrderByDescending(m => m.GetParameters().Length)
                        .FirstOrDefault();
                if (_addPin == null)
                    return null;

                var ps = _addPin.GetParameters();
                var args = new object[ps.Length];
                for (var i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];
                    // Arguments are matched by parameter name: pos, type and name come from the
                    // caller, while save and isChecked are always false.
                    switch (p.Name)
                    {
                        case "pos": args[i] = pos; break;
                        case "type": args[i] = type; break;
                        case "name": args[i] = name; break;
                        case "save": args[i] = false; break;
                        case "isChecked": args[i] = false; break;
                        default:
                            // Other parameters get their declared default; DBNull marks a
                            // parameter with no default, which gets zero for value types and null
                            // otherwise.
                            args[i] = p.HasDefaultValue && p.DefaultValue != DBNull.Value ? p.DefaultValue
                                : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
                            break;
                    }
                }

                var pin = _addPin.Invoke(map, args) as Minimap.PinData;
                // The icon is set only when one is given, so a null icon keeps the default sprite
                // for that pin type.
                if (pin != null && icon != null)
                    pin.m_icon = icon;
                return pin;
            }
            catch (Exception e)
            {
                // Any reflection or invocation error is logged as a warning and returns null, and
                // callers treat null as "no pin".
                Plugin.Log.LogWarning("Não deu pra pôr o marcador no mapa: " + e.Message);
                return null;
            }
        }
    }
}
