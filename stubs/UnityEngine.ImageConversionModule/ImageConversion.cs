// Stand-in for Unity's ImageConversion module (PNG decode/encode of a Texture2D), handing on to
// StbImageSharp / StbImageWriteSharp. Written from the plug-in's calls (src/Assets.cs), not from Unity.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG/JPG into the texture, resizing it to the image's size. Unity textures
        /// keep row 0 at the bottom while the image's first row is the top one, so rows are flipped.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null || img.Data == null) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            tex.Apply();
            return true;
        }

        /// <summary>Encodes the texture's pixels as a PNG (top row first).</summary>
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            var bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x]; int d = ((h - 1 - y) * w + x) * 4;
                    bytes[d] = c.r; bytes[d + 1] = c.g; bytes[d + 2] = c.b; bytes[d + 3] = c.a;
                }
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }
}
