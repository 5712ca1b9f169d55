/*
 * Loads PNG images embedded in the assembly, turns them into centred Sprites and caches them by
 * file name. Each named property calls Sprite on every access, so the decode runs only until one
 * load succeeds. A missing resource, a failed decode or an exception yields null and is not
 * cached, so a later access tries again. DecodePng and EncodePng reach Unity's ImageConversion
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValheimNPCs
{
    /// <summary>
    /// Imagens embutidas na DLL, carregadas em Sprite com a ponte de ImageConversion por reflexão.
    /// Sem a imagem, o retorno é null.
    /// </summary>
    internal static class Assets
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        internal static Sprite Icon => Sprite("npc_icon.png");
        internal static Sprite MarkAvailable => Sprite("mark_available.png");
        internal static Sprite MarkReady => Sprite("mark_ready.png");
        internal static Sprite MarkProgress => Sprite("mark_progress.png");
        internal static Sprite Mail => Sprite("mail.png");
        internal static Sprite Rank => Sprite("rank.png");

        internal static Sprite Sprite(string file)
        {
            // The extra null test matters because a destroyed Unity object compares equal to null,
            // so a destroyed cached sprite is rebuilt instead of being returned.
            if (Cache.TryGetValue(file, out Sprite s) && s != null) return s;
            try
            {
                // The resource name is the file name with the "ValheimNPCs." prefix, so "mail.png"
                // is looked up as "ValheimNPCs.mail.png".
                using (Stream st = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ValheimNPCs." + file))
                {
                    if (st == null) return null;
                    var mem = new MemoryStream();
                    st.CopyTo(mem);
                    // The 2x2 size is only a starting value, because LoadImage resizes the texture
                    // to the decoded image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!DecodePng(tex, mem.ToArray())) return null;
                    var sp = UnityEngine.Sprite.Create(tex,
                        new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    sp.name = file;
                    Cache[file] = sp;
                    return sp;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Imagem " + file + " não carregada: " + e.Message);
                return null;
            }
        }

        internal static bool DecodePng(Texture2D tex, byte[] data)
        {
            // If the ImageConversion module is not loaded, GetType returns null, the ?. chain
            // gives null, and the method returns false.
            var m = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
                .GetMethod("LoadImage", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
            return m != null && (bool)m.Invoke(null, new object[] { tex, data });
        }

        internal static byte[] EncodePng(Texture2D tex)
        {
            var m = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
                .GetMethod("EncodeToPNG", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static, null, new[] { typeof(Texture2D) }, null);
            // This gives null when EncodeToPNG cannot be found.
            return m?.Invoke(null, new object[] { tex }) as byte[];
        }
    }
}
