namespace ValheimNPCs;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

/// Name styles: a color or a two-color gradient and an optional font, written as
/// rich text. The fonts are the loaded TextMeshPro fonts plus the player's own.
internal static class NameStyle
{
    private static List<TMP_FontAsset> _fonts;
    private static float _nextScan;

    // Characters added to every custom font: ASCII and accented Latin.
    private const string Letters =
        " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`" +
        "abcdefghijklmnopqrstuvwxyz{|}~" +
        "ÀÁÂÃÄÅÇÈÉÊËÌÍÎÏÑÒÓÔÕÖÙÚÛÜÝàáâãäåçèéêëìíîïñòóôõöùúûüýÿ";

    /// The usable fonts: the custom ones, and loaded ones with a unique name,
    /// material and atlas.
    internal static List<TMP_FontAsset> Fonts
    {
        get
        {
            // Rescan when a font was destroyed, or when none were found and
            // 10 seconds have passed.
            if (_fonts != null && (_fonts.Count > 0 || Time.realtimeSinceStartup < _nextScan) &&
                _fonts.All(f => f != null)) return _fonts;
            // Set before scanning, so a scan that finds nothing waits 10 seconds before the next
            // one.
            _nextScan = Time.realtimeSinceStartup + 10f;
            LoadCustom();
            List<TMP_FontAsset> src = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .Concat(Custom).Where(f => f != null && !string.IsNullOrEmpty(f.name)).Distinct().ToList();
            var names = src.GroupBy(f => f.name).ToDictionary(g => g.Key, g => g.Count());
            var mats = src.Where(f => f.material != null).GroupBy(f => f.material.name)
                          .ToDictionary(g => g.Key, g => g.Count());
            var atlases = src.Where(f => f.atlasTexture != null).GroupBy(f => f.atlasTexture.GetInstanceID())
                             .ToDictionary(g => g.Key, g => g.Count());
            // A font is dropped if it shares its name, material name or atlas with another font.
            // Fonts with "Averia" in the name, or with 60 or fewer characters, are dropped too.
            _fonts = src.Where(f =>
            {
                if (Custom.Contains(f)) return true;   // the player's own: always listed
                bool unique = names[f.name] == 1 && f.material != null && mats[f.material.name] == 1 &&
                              (f.atlasTexture == null || atlases[f.atlasTexture.GetInstanceID()] == 1);
                return unique && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0 &&
                       f.characterTable != null && f.characterTable.Count > 60;
            }).OrderBy(f => f.name).ToList();
            foreach (TMP_FontAsset f in _fonts)
            {
                // Registering lets <font> tags resolve the font by name. A failure is logged and
                // the other fonts are still registered.
                try { MaterialReferenceManager.AddFontAsset(f); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Fonte de nome {f.name}: {ex.Message}"); }
            }
            return _fonts;
        }
    }

    private static readonly HashSet<TMP_FontAsset> Custom = new();
    private static bool _customLoaded;

    /// Loads the player's fonts from the plugin folder's "fonts" directory, once:
    /// TTF / OTF files become font assets, other files (bar .txt, .md and .json)
    /// are read as asset bundles holding TextMeshPro fonts or plain fonts.
    private static void LoadCustom()
    {
        if (_customLoaded) return;
        // The flag is set before any work, so a throwing load is not retried on later scans.
        _customLoaded = true;
        string dir = Path.Combine(Plugin.Folder, "fonts");
        try
        {
            Directory.CreateDirectory(dir);
            // Extraction runs before the listing, so bundled fonts load on the first run.
            ExtractBundled(dir);
            foreach (string path in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".ttf" || ext == ".otf")
                {
                    // Parameters are face index 0, sampling size 90, padding 9, and a 1024x1024
                    // atlas.
                    TMP_FontAsset f = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                        GlyphRenderMode.SDFAA, 1024, 1024);
                    if (f == null)
                    {
                        Plugin.Log.LogWarning($"Fontes de nome: não deu pra ler {Path.GetFileName(path)}.");
                        continue;
                    }
                    // The asset takes the file name, e.g. "MyFont.ttf" becomes "MyFont", and
                    // <font="MyFont"> finds it.
                    Rename(f, Path.GetFileNameWithoutExtension(path));
                    Preload(f);
                    Custom.Add(f);
                    Plugin.Log.LogInfo($"Fontes de nome: {Path.GetFileName(path)} carregada.");
                }
                else if (ext != ".txt" && ext != ".md" && ext != ".json")   // other files may sit here too
                {
                    AssetBundle ab = AssetBundle.LoadFromFile(path);
                    if (ab == null) continue;
                    foreach (TMP_FontAsset f in ab.LoadAllAssets<TMP_FontAsset>())
                    {
                        Preload(f);
                        Custom.Add(f);
                    }
                    foreach (Font font in ab.LoadAllAssets<Font>())
                    {
                        TMP_FontAsset f = TMP_FontAsset.CreateFontAsset(font);
                        if (f == null) continue;
                        Rename(f, font.name);
                        Preload(f);
                        Custom.Add(f);
                    }
                    Plugin.Log.LogInfo($"Fontes de nome: {Path.GetFileName(path)} carregado.");
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Fontes de nome ({dir}): {ex.Message}"); }
    }

    /// Fills empty weight slots with the font itself and adds the common letters
    /// to its atlas, logging the ones it lacks.
    private static void Preload(TMP_FontAsset font)
    {
        try
        {
            TMP_FontWeightPair[] weights = font.fontWeightTable;
            if (weights != null)
            {
                for (int i = 0; i < weights.Length; i++)
                {
                    // Bold or italic requests then fall back to the font itself.
                    if (weights[i].regularTypeface == null) weights[i].regularTypeface = font;
                    if (weights[i].italicTypeface == null) weights[i].italicTypeface = font;
                }
            }
            if (!font.TryAddCharacters(Letters, out string missing) && !string.IsNullOrEmpty(missing))
            {
                // Only missing letters and digits are logged. Gaps in punctuation are ignored.
                string lost = new string(missing.Where(char.IsLetterOrDigit).ToArray());
                if (lost.Length > 0)
                    Plugin.Log.LogInfo($"Fontes de nome: {font.name} não tem: {lost}");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Fontes de nome: {font.name}: {ex.Message}"); }
    }

    /// Name, material name and their hashes change together, so font tags in
    /// rich text find the font by its new name.
    private static void Rename(TMP_FontAsset f, string name)
    {
        f.name = name;
        f.hashCode = TMP_TextUtilities.GetHashCode(name);
        if (f.material != null)
        {
            f.material.name = name + " Material";
            f.materialHashCode = TMP_TextUtilities.GetSimpleHashCode(f.material.name);
        }
    }

    /// Copies the fonts embedded in the assembly into the folder, unless a file
    /// of the same size is already there.
    private static void ExtractBundled(string dir)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames().Where(r =>
            r.StartsWith("ValheimNPCs.fonts.")))
        {
            // "ValheimNPCs.fonts.X.ttf" is written as "X.ttf".
            string path = Path.Combine(dir, res.Substring("ValheimNPCs.fonts.".Length));
            using Stream s = asm.GetManifestResourceStream(res);
            // An existing file of a different size is overwritten.
            if (s == null || (File.Exists(path) && new FileInfo(path).Length == s.Length)) continue;
            using FileStream o = File.Create(path);
            s.CopyTo(o);
        }
    }

    /// A font's dropdown label: its own name (stray file suffixes trimmed), nothing more.
    internal static string Label(string font) =>
        string.IsNullOrEmpty(font) ? "" :
        font.Replace("Valheim-", "").Replace(" SDF", "")
            .Replace("-Regular", "").Replace("-Book", "").Replace("-Bold", "");

    /// Font names are kept to letters, digits, '-', '_' and spaces, at most 48
    /// characters, so they are safe inside a rich-text tag.
    internal static bool ValidFont(string font) =>
        font != null && font.Length <= 48 &&
        font.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ');

    /// <summary>
    /// An empty spec is valid. Otherwise it allows at most one '&gt;', and every part must parse as
    /// a color.
    /// </summary>
    internal static bool ValidColor(string spec) =>
        string.IsNullOrEmpty(spec) || spec.Split('>').Length <= 2 &&
        spec.Split('>').All(p => ColorUtility.TryParseHtmlString(p.Trim(), out _));

    /// A spec is one color ('#hex' or a name) or two joined by '>'; two make a
    /// gradient, spread letter by letter.
    internal static bool IsGradient(string spec, out Color a, out Color b)
    {
        a = b = Color.white;
        string[] p = (spec ?? "").Split('>');
        return p.Length == 2 && ColorUtility.TryParseHtmlString(p[0].Trim(), out a) &&
               ColorUtility.TryParseHtmlString(p[1].Trim(), out b);
    }

    /// The displayed name for a color and/or font spec. Without a gradient, the
    /// first color goes through Client.SafeColor with the fallback color.
    internal static string Apply(string name, string colorSpec, string font, string fallbackColor)
    {
        if (string.IsNullOrEmpty(name)) return name;
        string body;
        // A gradient needs at least two letters, since the step divides by name.Length - 1. For
        // "Ana" the blend steps are 0, 0.5 and 1.
        if (IsGradient(colorSpec, out Color a, out Color b) && name.Length > 1)
        {
            StringBuilder sb = new();
            for (int i = 0; i < name.Length; i++)
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Color.Lerp(a, b, i / (float)(name.Length - 1))))
                  .Append('>').Append(name[i]).Append("</color>");
            body = sb.ToString();
        }
        else
        {
            // This also covers a gradient spec on a one-letter name, which then uses its first
            // color.
            string first = (colorSpec ?? "").Split('>')[0].Trim();
            body = $"<color={Client.SafeColor(first, fallbackColor)}>{name}</color>";
        }
        // The font must pass ValidFont and be among the loaded fonts. Reading Fonts here may
        // trigger a rescan.
        if (!string.IsNullOrEmpty(font) && ValidFont(font) && Fonts.Any(f => f.name == font))
            body = $"<font=\"{font}\">{body}</font>";
        return body;
    }
}
