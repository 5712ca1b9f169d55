/*
 * Builds shield-crest textures from a compact semicolon-separated string that holds a background
 * color, a pattern, a pattern color, a symbol id, a symbol color and an optional symbol size.
 * Parse turns that string into Data and Write turns Data back into a string. Valid checks a string
 * strictly and does not repair it. Painter turns a parsed crest into a per-pixel function of
 * normalized (u, v) coordinates that layers the pattern field, a tinted symbol sampled bilinearly
 * from art cells cut out of an embedded PNG, a frame and a side shading. Texture, TextureAsync and
 * Fill run that function over every pixel, and finished textures are cached under a key built from
 * the crest string and all render parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimNPCs
{
    // Brasão para o Credo: escudo em inglês com 2 campos (fundo + padrão sobreposto),
    // símbolo heráldico opcional sobre o padrão, borda fina escura. Os símbolos vêm
    // em arte preto-sobre-branco de alta resolução (crest_symbols.png); carregados
    // e reamostrados em bilinear a cada renderização, sempre nítidos.
    internal static class Crest
    {
        /// <summary>
        /// Parse uses this for a null or empty crest: background, pattern, pattern color, no symbol
        /// and symbol color, with no size field, so the default symbol size applies.
        /// </summary>
        internal const string Default = "7A1E14;plain;D4AF37;;D4AF37";

        /// <summary>
        /// Parsed form of a crest string; Symbol has already been mapped from old ids but is not
        /// checked against Symbols, so an unknown id simply renders no symbol.
        /// </summary>
        internal struct Data
        {
            public Color Bg, PatColor, SymColor;
            public string Pattern, Symbol;
            public int Size; // <=0: usa DefaultSize
            /// <summary>
            /// A Size of 0 or below yields 0.72, and a Size of 120 clamps to 95 and yields 0.95;
            /// the result is the symbol box width as a fraction of the crest, before Painter
            /// applies symScale.
            /// </summary>
            internal float SymbolSize => (Size > 0 ? Mathf.Clamp(Size, MinSize, MaxSize) : DefaultSize) / 100f;
        }
        /// <summary>
        /// Bounds for the optional sixth field; Parse clamps a size to them, while Valid rejects
        /// any size outside them.
        /// </summary>
        internal const int MinSize = 40, MaxSize = 95, DefaultSize = 72;

        /// <summary>
        /// Parse and Valid accept a pattern only on an exact, case-sensitive match, and InPattern
        /// has one case for each name except plain.
        /// </summary>
        internal static readonly string[] Patterns =
        {
            "plain", "pale_half", "fess_half", "quarterly", "pale", "fess", "cross",
            "saltire", "bend", "bend_sinister", "chevron", "chief", "base", "bordure",
            "paly", "barry", "bendy", "checky", "gyronny", "pile"
        };

        // grade do asset crest_symbols.png: 12 colunas de células 192px,
        // lidas da esquerda para a direita e de cima para baixo
        private const int ArtCell = 192, ArtCols = 12;
        /// <summary>
        /// Order matters: LoadArts takes the art for the symbol at index i from grid cell i, so
        /// inserting or reordering names shifts which picture each id gets.
        /// </summary>
        internal static readonly string[] Symbols =
        {
            "horse_head", "horse_rearing", "pegasus", "unicorn",
            "wolf_head", "wolf_face", "wolf_mask", "wolf_moon", "wolf_wild", "wolf_rampant",
            "bear_rampant", "bear_head", "bear_paw", "boar",
            "lion_rampant", "lion_crowned", "lion_roar",
            "dragon_head", "dragon_wings", "wyvern", "dragon_serpent", "dragon_coil", "dragon_ring", "twin_dragons", "ouroboros",
            "griffin", "phoenix", "eagle", "eagle_double", "hawk", "raven", "raven_flight", "raven_head",
            "stag_head", "stag_skull", "stag_running", "antlers", "ram_skull", "bull_skull", "bat", "spider", "serpent_knot",
            "yggdrasil", "tree_circle", "tree_oak", "lotus",
            "mountains", "castle", "tower",
            "flame", "fire_rune", "spirit_flame", "snowflake", "wave", "wind",
            "sun", "black_sun", "crescent", "crescent_branch", "moon_swirl", "triple_moon", "star", "star8", "sigil_star",
            "compass", "crystal",
            "valknut", "triquetra", "triskele", "triskele_knot", "spiral", "swirl",
            "knot_circle", "knot_diamond", "knot_endless", "knot_star", "knot_hexagram", "knot_heart", "infinity", "knot_triangle", "triangle_circle",
            "vegvisir", "bindrune", "runes", "rune_knot", "rune_diamond", "rune_arch", "runestone",
            "celtic_cross", "pentagram", "eye", "hourglass", "lyre", "thorns",
            "axes", "swords", "sword_circle", "sword_winged", "double_axe", "mjolnir", "bow", "crossbow", "trident",
            "helm", "helm_horned", "helm_viking", "helm_winged", "shield_knot",
            "crown", "crown_royal", "crown_spikes", "fleur", "cross_pattee", "cross_ornate",
            "wings_gem", "wings_knot", "horned_sigil", "bat_sigil"
        };

        // ids antigos (1.1) -> grade nova; brasões salvos continuam válidos
        private static readonly Dictionary<string, string> OldSymbols = new Dictionary<string, string>
        {
            {"diamond","rune_diamond"}, {"triangle","knot_triangle"}, {"circle","knot_circle"}, {"ring","knot_circle"},
            {"crosslet","cross_pattee"}, {"axe","double_axe"}, {"sword","sword_winged"}, {"spear","trident"},
            {"shield","shield_knot"}, {"longship","wave"}, {"wolf","wolf_head"}, {"serpent","dragon_serpent"},
            {"tree","yggdrasil"}, {"rune_fehu","runes"}, {"rune_algiz","bindrune"}, {"rune_tiwaz","runes"}, {"rune_othala","rune_knot"},
            {"horn","bull_skull"}, {"knot","knot_circle"}, {"bear","bear_head"}, {"lion","lion_rampant"}, {"key","runestone"},
            {"keys","runestone"}, {"chalice","lyre"}, {"anchor","trident"}, {"horseshoe","horse_head"}, {"torch","flame"},
            {"mace","double_axe"}, {"hammer","mjolnir"}, {"arrows","crossbow"}, {"heart","knot_heart"}, {"rose","lotus"},
            {"heater","shield_knot"}, {"mountain","mountains"}, {"waves","wave"}, {"bolt","spirit_flame"},
            {"skull","ram_skull"}, {"dragon","dragon_wings"}, {"wings","wings_gem"}, {"gem","crystal"},
            {"potion","spirit_flame"}, {"staff","trident"}, {"claws","bear_paw"}, {"feather","wings_knot"},
            {"fish","wave"}, {"moonstar","crescent"}, {"stag","stag_head"}, {"horse","horse_head"}, {"bearfull","bear_rampant"},
            {"kraken","serpent_knot"}, {"howl","wolf_moon"}, {"falcon","hawk"}, {"owl","raven_head"}, {"scorpion","spider"},
            {"cobra","dragon_serpent"}, {"bull","bull_skull"}, {"ram","ram_skull"}, {"hound","wolf_rampant"},
            {"dragonhead","dragon_head"}, {"anvil","helm"}, {"forge","flame"}, {"spears","trident"}, {"laurel","wings_knot"},
            {"book","runestone"}, {"lantern","spirit_flame"}, {"candle","flame"}, {"portcullis","castle"},
            {"stars3","sigil_star"}, {"wheel","vegvisir"}, {"chain","infinity"}, {"fist","helm_viking"},
            {"hand","helm_viking"}, {"jollyroger","ram_skull"}, {"quill","wings_knot"}, {"moon","moon_swirl"},
            {"sunface","sun"}, {"raven2","raven_flight"}, {"ship2","wave"}, {"hammers","axes"}, {"goblet2","lyre"},
            {"tower2","tower"}, {"bats","bat_sigil"}, {"keepwaves","castle"}, {"fishleap","wave"}, {"chains","infinity"},
            {"moose","antlers"}, {"wolfsnarl","wolf_head"}
        };
        /// <summary>
        /// Maps an old id to its replacement, passes any other id through unchanged and turns null
        /// into an empty string; the result is not checked against Symbols.
        /// </summary>
        private static string SymbolId(string s) { return s != null && OldSymbols.TryGetValue(s, out var n) ? n : (s ?? ""); }

        internal static Data Parse(string crest)
        {
            // Fields are split on ';' with no limit, so any field after the sixth is ignored.
            var p = (string.IsNullOrEmpty(crest) ? Default : crest).Split(';');
            // Missing trailing fields read as empty, so a five-field string gets Size 0, and a
            // three-field one also loses its symbol, with its symbol color falling back.
            string Part(int i) { return i < p.Length ? p[i].Trim() : ""; }
            // Each field falls back on its own instead of rejecting the string: an unknown pattern
            // becomes plain, a size of "30" is clamped to 40, and a non-numeric size becomes 0,
            // meaning the default.
            return new Data
            {
                Bg = Hex(Part(0), new Color(0.48f, 0.12f, 0.08f)),
                Pattern = Array.IndexOf(Patterns, Part(1)) >= 0 ? Part(1) : "plain",
                PatColor = Hex(Part(2), new Color(0.83f, 0.69f, 0.22f)),
                Symbol = SymbolId(Part(3)),
                SymColor = Hex(Part(4), new Color(0.83f, 0.69f, 0.22f)),
                Size = int.TryParse(Part(5), out var sz) ? Mathf.Clamp(sz, MinSize, MaxSize) : 0
            };
        }

        internal static string Write(Data d)
        {
            // Always writes six fields, with colors as uppercase RRGGBB without '#' and alpha
            // dropped, and the size as the resolved percentage, so a Size of 0 is written as 72.
            return string.Format("{0};{1};{2};{3};{4};{5}",
                ColorUtility.ToHtmlStringRGB(d.Bg), d.Pattern, ColorUtility.ToHtmlStringRGB(d.PatColor),
                d.Symbol ?? "", ColorUtility.ToHtmlStringRGB(d.SymColor), Mathf.RoundToInt(d.SymbolSize * 100f));
        }

        /// <summary>
        /// Stricter than Parse: fields are not trimmed, old symbol ids are still accepted through
        /// SymbolId, and a single bad field rejects the whole string.
        /// </summary>
        internal static bool Valid(string crest)
        {
            var p = (crest ?? "").Split(';');
            // For a null crest the split yields one field, so the count check fails before
            // crest.Length is read; the 120-character cap applies to the whole string.
            if (p.Length < 5 || p.Length > 6 || crest.Length > 120) return false; // 6o campo = tamanho (opcional)
            // A sixth field, when present, must be an integer within 40–95, so "30" is rejected
            // here even though Parse would clamp it.
            if (p.Length == 6 && (!int.TryParse(p[5], out int sz) || sz < MinSize || sz > MaxSize)) return false;
            if (!IsHex(p[0]) || !IsHex(p[2]) || !IsHex(p[4])) return false;
            if (Array.IndexOf(Patterns, p[1]) < 0) return false;
            // An empty symbol field is allowed and means no symbol.
            return p[3].Length == 0 || Array.IndexOf(Symbols, SymbolId(p[3])) >= 0;
        }

        private static bool IsHex(string s)
        {
            // Accepts exactly six characters, each 0–9, a–f or A–F, so forms such as "#7A1E14",
            // three-digit or eight-digit colors all fail.
            if (s == null || s.Length != 6) return false;
            foreach (var ch in s)
                if (!Uri.IsHexDigit(ch)) return false;
            return true;
        }

        private static Color Hex(string s, Color fallback)
        {
            // Adds '#' and lets Unity parse the result, so unlike IsHex this also accepts the
            // short and alpha forms Unity understands; anything unparseable yields the fallback.
            return ColorUtility.TryParseHtmlString("#" + s, out var c) ? c : fallback;
        }

        /// <summary>
        /// Renders synchronously on the calling thread, which must be Unity's main thread because
        /// it creates a Texture2D; aspect changes only how the symbol and the shield frame are
        /// scaled inside the unit square.
        /// </summary>
        internal static Texture2D Texture(string crest, int width = 128, int height = 128, float aspect = 1f, float symV = 0.5f, float symScale = 1f, int shape = -1)
        {
            // Clamps aspect to 0.1–10 and snaps it to steps of 0.05 so that close aspects share
            // one cache entry; for example, 1.33 becomes 1.35.
            aspect = Mathf.Round(Mathf.Clamp(aspect, 0.1f, 10f) * 20f) / 20f;
            var cacheKey = Key(crest, width, height, aspect, symV, symScale, shape);
            // The != null test uses Unity's object check, so a cached texture that has been
            // destroyed is rendered again and replaces its entry.
            if (Cache.TryGetValue(cacheKey, out var cached) && cached != null) return cached; // mesma tela = mesma textura
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true);
            tex.name = "ValheimNPCs crest";
            tex.wrapMode = TextureWrapMode.Clamp;
            Paint(tex, crest, aspect, symV, symScale, shape);
            // Rebuilds the mipmaps and drops the CPU-side copy, so the returned texture is no
            // longer readable and cannot be repainted through Fill.
            tex.Apply(true, true);
            // Cached textures are shared, so destroying or modifying one affects every caller that
            // asks for the same key.
            Cache[cacheKey] = tex;
            return tex;
        }

        private static string Key(string crest, int width, int height, float aspect, float symV, float symScale, int shape)
        {
            // Every render parameter is part of the key, so the same crest at another size,
            // aspect, symbol position, scale or shape gets its own texture; floats use default
            // string conversion.
            return crest + "|" + width + "x" + height + "|" + aspect + "|" + symV + "|" + symScale + "|" + shape;
        }

        // Variante sem travar o frame: o pixel-a-pixel roda em Task e, ao concluir,
        // Apply() sobe a textura. Enquanto isso, devolve o que já houver em cache
        // (ou null).
        internal static Texture2D TextureAsync(string crest, int size, float aspect, float symV, float symScale, int shape)
        {
            // Uses the same aspect snapping as Texture, so for a square size both methods share
            // cache keys.
            aspect = Mathf.Round(Mathf.Clamp(aspect, 0.1f, 10f) * 20f) / 20f;
            var cacheKey = Key(crest, size, size, aspect, symV, symScale, shape);
            if (Cache.TryGetValue(cacheKey, out var cached) && cached != null) return cached;
            // A task started by an earlier call is only consumed by a later call, so callers must
            // keep calling with the same arguments until a texture comes back.
            if (Jobs.TryGetValue(cacheKey, out var job))
            {
                if (!job.IsCompleted) return null;
                // The job is removed before its result is used, so a failed render is never picked
                // up from the background a second time.
                Jobs.Remove(cacheKey);
                var px = job.Status == TaskStatus.RanToCompletion ? job.Result : null;
                // A faulted or cancelled task, or a result of the wrong length, falls back to a
                // synchronous render, which also fills Cache under the same key.
                if (px == null || px.Length != size * size) return Texture(crest, size, size, aspect, symV, symScale, shape);
                // The texture is created and uploaded here on the calling thread, because the
                // worker only produces a Color32 array.
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "ValheimNPCs crest", wrapMode = TextureWrapMode.Clamp };
                tex.SetPixels32(px);
                tex.Apply(true, true);
                Cache[cacheKey] = tex;
                return tex;
            }
            // Painter is built before Task.Run so that parsing and the first-time art load, which
            // creates Unity objects, stay on the calling thread; the task only runs the closure.
            var paint = Painter(crest, aspect, symV, symScale, shape);
            Jobs[cacheKey] = Task.Run(() =>
            {
                // Rows start at the bottom, as SetPixels32 expects, and sampling at pixel centers
                // keeps u and v strictly inside 0–1; with size 128 the first column samples u ≈
                // 0.0039.
                var px = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        px[y * size + x] = paint((x + .5f) / size, (y + .5f) / size);
                return px;
            });
            // The first call for a key always returns null, even though rendering has already
            // started.
            return null;
        }

        // Pinta no frame atual.
        internal static void Fill(Texture2D tex, string crest)
        {
            // Fill uses a square aspect, the symbol centered at half height at its unscaled size,
            // and the rectangular frame with no shield shape; the texture must be CPU-readable for
            // SetPixels.
            Paint(tex, crest, 1f, 0.5f, 1f);
            // Mipmaps are rebuilt only when the texture has them, and the texture stays readable,
            // so Fill can be called on it again.
            tex.Apply(tex.mipmapCount > 1);
        }

        private static void Paint(Texture2D tex, string crest, float aspect, float symV, float symScale, int shape = -1)
        {
            int w = tex.width, h = tex.height;
            // Shared by Texture and Fill: the painter is evaluated once per pixel at pixel
            // centers, bottom row first, and this method does not call Apply, which the callers
            // do.
            var paint = Painter(crest, aspect, symV, symScale, shape);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) px[y * w + x] = paint((x + .5f) / w, (y + .5f) / h);
            tex.SetPixels(px);
        }

        // Closure de thread seguro: tudo lido do asset é capturado por valor
        // (array de bytes); Texture2D/Unity fora daqui.
        internal static Func<float, float, Color> Painter(string crest, float aspect, float symV = 0.5f, float symScale = 1f, int shape = -1)
        {
            // Parsing and the art lookup happen once per render, not once per pixel.
            var c = Parse(crest);
            // symScale is clamped to 0.3–2; with the default size 72 and a symScale of 1.5, the
            // symbol box spans 1.08 of the crest, so its edges are cut off where Sample returns 0.
            float symSize = c.SymbolSize * Mathf.Clamp(symScale, 0.3f, 2f);
            // Only the parsed struct and the art's byte arrays are captured, so the closure can
            // run on a worker task; a null art, from an empty or unknown symbol or a failed load,
            // skips the symbol layer.
            Art art = ArtOf(c.Symbol);
            return (u, v) =>
            {
                // The base layer is the pattern color where InPattern matches and the background
                // elsewhere.
                Color col = InPattern(c.Pattern, u, v) ? c.PatColor : c.Bg;
                if (art != null)
                {
                    // símbolo centrado em symV, sem distorcer com o aspecto
                    float cx = (u - .5f) * (aspect >= 1f ? aspect : 1f);
                    // On a wide crest (aspect ≥ 1) horizontal offsets are stretched, and on a tall
                    // one vertical offsets are, so the symbol is not distorted. With aspect 2, u =
                    // 0.75 gives cx = 0.5, and with a 0.72 box su ≈ 1.19, which lies outside the
                    // art.
                    float cy = (v - symV) * (aspect < 1f ? 1f / aspect : 1f);
                    // The symbol box is centered at (0.5, symV) and mapped to art coordinates 0–1;
                    // points outside it sample as transparent.
                    float su = cx / symSize + .5f, sv = cy / symSize + .5f;
                    float a = Sample(art.A, su, sv);
                    if (a > 0.003f)
                    {
                        // luminância da arte modula a cor do símbolo, com um brilho leve nos claros
                        float L = Sample(art.L, su, sv);
                        // Dark art (L = 0) keeps 0.08 of the symbol color, while white art (L = 1)
                        // gets 1.13 of it plus a 0.3 flare, so bright symbol colors can exceed 1
                        // before the texture stores them.
                        float l0 = .08f + 1.05f * Mathf.Pow(L, 1.4f);
                        // The sixth power keeps the flare near zero for mid tones: L = 0.5 adds
                        // only about 0.005.
                        float flare = Mathf.Pow(L, 6f) * .30f;
                        var lit = new Color(c.SymColor.r * l0 + flare, c.SymColor.g * l0 + flare, c.SymColor.b * l0 + flare);
                        // Art alpha blends the lit symbol over the field, so soft edges in the art
                        // stay soft.
                        col = Color.Lerp(col, lit, a);
                    }
                }
                // A shape of 0 or more draws a shield frame; any negative value draws the plain
                // rectangular border instead.
                if (shape >= 0)
                {
                    // escudo: base recortada conforme o formato; o topo é quadrado.
                    float curve = shape == 1 ? Mathf.Abs(u * 2f - 1f) * .18f : shape == 2 ? (1f - Mathf.Abs(u * 2f - 1f)) * .20f : 0f;
                    // m is the distance to the nearest side (scaled by aspect), to the top at v =
                    // 1, or to the curved bottom. Shape 1 raises the bottom by up to 0.18 at the
                    // sides, shape 2 by up to 0.20 in the middle, and other shapes keep it
                    // straight; for shape 1 at u = 0.25 the bottom sits at v = 0.09.
                    float m = Mathf.Min(Mathf.Min(u, 1f - u) * aspect, Mathf.Min(1f - v, v - curve));
                    // Points below the curve give a negative m and land in this darkest band, so
                    // the area outside the shield is darkened, not made transparent. From 0.012 to
                    // 0.05 the field is replaced by a stripe of the symbol color, darkened by 25%
                    // below 0.02 and above 0.042.
                    if (m < 0.012f) col = Color.Lerp(col, Color.black, 0.45f);                         // borda escura grossa
                    else if (m < 0.05f) col = Color.Lerp(c.SymColor, Color.black, m < 0.02f || m > 0.042f ? .25f : 0f); // listra interna na cor do símbolo
                }
                else if (Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v)) < 0.02f) col = Color.Lerp(col, Color.black, 0.45f); // retângulo: só a borda escura
                // proeminência: centro destacado, bordas ~12% mais escuras
                float ox = Mathf.Abs(u - .5f) * 2f;
                // ox runs from 0 at the vertical center line to 1 at the sides, so shade is 1 in
                // the middle, 0.97 at ox = 0.5 and 0.88 at the edges; only the horizontal position
                // matters.
                float shade = 1f - 0.12f * Mathf.Pow(ox, 2f);
                // Alpha is 1 for every pixel, including pixels outside the shield.
                return new Color(col.r * shade, col.g * shade, col.b * shade, 1f);
            };
        }

        // Campo de cobertura do símbolo numa grade (n+1)x(n+1), suavizado por 5 amostras em cruz
        // e recortado num círculo central.
        internal static float[] SymbolField(string symbol, int n)
        {
            // Unlike Painter, this takes a raw symbol id and maps old ids itself; an empty,
            // unknown or unloaded symbol returns null.
            Art art = ArtOf(SymbolId(symbol));
            if (art == null) return null;
            // Samples are taken at i / n including both ends, so n = 4 gives a 5×5 grid at 0,
            // 0.25, … 1; the last row and column sample at 1, which Sample treats as outside, so
            // they come out 0.
            int fn = n + 1;
            var f = new float[fn * fn];
            for (int j = 0; j < fn; j++)
                for (int i = 0; i < fn; i++)
                {
                    float u = i / (float)n, v = j / (float)n;
                    float r = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f));
                    float alpha = 0, lum = 0;
                    for (int k = 0; k < 5; k++)
                    {
                        // The four neighbors sit 0.00625 away on each axis, which is 1.2 pixels of
                        // a 192-pixel art cell.
                        float uu = u + (k==1 ? .00625f : k==2 ? -.00625f : 0), vv = v + (k==3 ? .00625f : k==4 ? -.00625f : 0);
                        alpha += Sample(art.A, uu, vv);
                        lum += Sample(art.L, uu, vv);
                    }
                    // Averaged luminance at or below 0.3 zeroes the coverage and at or above 0.6
                    // keeps it whole; the circular cut is 1 up to r ≈ 0.4775, 0.5 at r = 0.49 and
                    // 0 from r ≈ 0.5025 outward.
                    alpha /= 5f; lum /= 5f;
                    // alfa ponderado pela luminância acima de 0.3, cortado fora do raio 0.49
                    f[j * fn + i] = Mathf.Min(alpha * Mathf.Clamp01((lum - .3f) / .3f), Mathf.Clamp01((.49f - r) * 40f + .5f));
                }
            return f;
        }

        private static Art ArtOf(string symbol)
        {
            // An empty id returns null without loading the art. Any other id triggers the one-time
            // load, which creates a texture, so the first lookup must happen on Unity's main
            // thread.
            if (string.IsNullOrEmpty(symbol)) return null;
            if (_arts == null) LoadArts();
            // Ids are matched exactly, so old ids must be mapped before this call.
            return _arts.TryGetValue(symbol, out var a) ? a : null;
        }

        /// <summary>
        /// Bilinear read from one 192×192 byte plane, returning a value from 0 to 1; coordinates
        /// outside [0, 1) return 0, which is what clips the symbol to its box.
        /// </summary>
        private static float Sample(byte[] img, float u, float v)
        {
            if (u < 0f || u >= 1f || v < 0f || v >= 1f) return 0f;
            const int N = ArtCell;
            // The half-pixel shift puts texel centers at (i + 0.5) / 192, so u = 0.5 gives px =
            // 95.5 and blends texels 95 and 96 equally.
            float px = u * N - .5f, py = v * N - .5f;
            int x0 = Mathf.Clamp((int)Mathf.Floor(px), 0, N - 1), y0 = Mathf.Clamp((int)Mathf.Floor(py), 0, N - 1);
            // Clamping at the last row and column repeats the edge texel instead of reading past
            // the end of the array.
            int x1 = Mathf.Min(x0 + 1, N - 1), y1 = Mathf.Min(y0 + 1, N - 1);
            float fx = Mathf.Clamp01(px - x0), fy = Mathf.Clamp01(py - y0);
            // Rows are stored bottom-up, as LoadArts copies them, so v grows upward just as it
            // does in texture coordinates.
            float top = Mathf.Lerp(img[y0 * N + x0], img[y0 * N + x1], fx), bot = Mathf.Lerp(img[y1 * N + x0], img[y1 * N + x1], fx);
            return Mathf.Lerp(top, bot, fy) / 255f;
        }

        /// <summary>
        /// Tests whether a point of the unit square, with v growing upward, is covered by the
        /// pattern; plain and any unlisted name return false, which leaves only the background.
        /// </summary>
        internal static bool InPattern(string pattern, float u, float v)
        {
            switch (pattern)
            {
                case "pale_half": return u >= 0.5f;
                case "fess_half": return v >= 0.5f;
                // True in the lower-left and upper-right quarters.
                case "quarterly": return (u < 0.5f) != (v >= 0.5f);
                case "pale": return Mathf.Abs(u - 0.5f) < 0.17f;
                case "fess": return Mathf.Abs(v - 0.5f) < 0.17f;
                case "cross": return Mathf.Abs(u - 0.5f) < 0.10f || Mathf.Abs(v - 0.5f) < 0.10f;
                case "saltire": return Mathf.Abs(u - v) < 0.12f || Mathf.Abs(u + v - 1f) < 0.12f;
                case "bend": return Mathf.Abs(u - (1f - v)) < 0.14f;       // \ da esquerda-cima para a direita-baixo
                case "bend_sinister": return Mathf.Abs(u - v) < 0.14f;     // / da direita-cima para a esquerda-baixo
                // The upper edge drops from 0.78 at the center to 0.23 at the sides, and the band
                // is 0.20 thick below it; at u = 0.5 it covers 0.58 < v < 0.78.
                case "chevron": { float c = 0.78f - Mathf.Abs(u - 0.5f) * 1.1f; return v < c && v > c - 0.20f; }
                case "chief": return v > 0.72f;
                case "base": return v < 0.28f;
                case "bordure": return Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v)) < 0.10f;
                // Six vertical stripes, with the odd ones (2nd, 4th and 6th from the left) in the
                // pattern color; barry does the same horizontally, counting from the bottom.
                case "paly": return (int)(u * 6f) % 2 == 1;
                case "barry": return (int)(v * 6f) % 2 == 1;
                // u + v spans 0–2, which gives eight diagonal bands.
                case "bendy": return (int)((u + v) * 4f) % 2 == 1;
                // A 5×5 board whose bottom-left square is background.
                case "checky": return ((int)(u * 5f) + (int)(v * 5f)) % 2 == 1;
                // Atan2 is shifted into 0–2π and split into eight 45° sectors around the center,
                // which alternate colors.
                case "gyronny": return (int)(((Mathf.Atan2(v - 0.5f, u - 0.5f) + Mathf.PI) / (Mathf.PI / 4f))) % 2 == 1;
                // A wedge that starts at v = 0.08 and widens upward, reaching a half-width of
                // about 0.41 at the top.
                case "pile": return v > 0.08f && Mathf.Abs(u - 0.5f) < (v - 0.08f) * 0.45f;
                default: return false;
            }
        }

        // Símbolos (luminância, alfa) vêm do recurso embutido crest_symbols.png.
        // Carregados sob demanda na primeira renderização (thread principal).
        internal static void Preload() { if (_arts == null) LoadArts(); }

        private static void LoadArts()
        {
            // The empty dictionary is assigned first, so a missing resource, a failed decode or an
            // exception leaves no art and is not retried; symbols then render without a picture.
            _arts = new Dictionary<string, Art>();
            Texture2D tex = null;
            try
            {
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimNPCs.crest_symbols.png"))
                {
                    // Returning inside the try still runs the finally block, which destroys the
                    // temporary texture if one was created.
                    if (st == null) return;
                    var ms = new MemoryStream(); st.CopyTo(ms);
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // A false result from Assets.DecodePng ends the load with no symbols.
                    if (!Assets.DecodePng(tex, ms.ToArray())) return;
                }
                // GetPixels32 returns rows from the bottom, so the grid row counted from the top
                // is converted below.
                var px = tex.GetPixels32();
                int iw = tex.width, ih = tex.height;
                // grade de ArtCols colunas de células ArtCell (da esq. p/ dir. e de cima p/ baixo)
                for (int i = 0; i < Symbols.Length; i++)
                {
                    // Symbol i lives in column i % 12 and row i / 12 from the top; for i = 13 that
                    // is column 1, row 1, giving ox = 192 and oy = ih − 384.
                    int ox = (i % ArtCols) * ArtCell, oy = ih - ((i / ArtCols) + 1) * ArtCell;
                    // The first cell that does not fit in the image stops the loop, so that symbol
                    // and every later one have no art.
                    if (oy < 0 || ox + ArtCell > iw) break;
                    var art = new Art { L = new byte[ArtCell * ArtCell], A = new byte[ArtCell * ArtCell] };
                    for (int y = 0; y < ArtCell; y++)
                        for (int x = 0; x < ArtCell; x++)
                        {
                            var p = px[(oy + y) * iw + ox + x];
                            // The red channel is kept as luminance, which treats the art as
                            // grayscale, and alpha as coverage; rows stay bottom-up.
                            art.L[y * ArtCell + x] = p.r; art.A[y * ArtCell + x] = p.a;
                        }
                    _arts[Symbols[i]] = art;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Símbolos de brasão não carregados: " + e.Message); }
            finally { if (tex != null) UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// Each plane holds ArtCell × ArtCell bytes in row-major order.
        /// </summary>
        private sealed class Art { public byte[] L, A; } // L=luminância, A=alfa

        // ícone do item pelo nome do prefab
        internal static Sprite IconOf(string prefab)
        {
            // Returns null when ObjectDB is not available yet, the prefab name is unknown, the
            // prefab has no ItemDrop, or the item has no icons; otherwise it returns the first
            // icon.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            var icons = drop?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Null until the first symbol lookup or Preload, and non-null from then on; only LoadArts
        /// fills it.
        /// </summary>
        private static Dictionary<string, Art> _arts;
        /// <summary>
        /// Keyed by Key; an entry stays until it is replaced after its texture has been destroyed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Pending TextureAsync renders, stored under the same keys as Cache; only the calling
        /// thread reads and writes this dictionary, never the tasks.
        /// </summary>
        private static readonly Dictionary<string, Task<Color32[]>> Jobs = new Dictionary<string, Task<Color32[]>>();
    }
}
