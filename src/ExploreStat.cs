using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // How much of the world the player has explored, in hundredths of a percent. The server
    // never sees the explored map, so the count has to be sent up.
    internal static class ExploreStat
    {
        /// <summary>
        /// m_explored is private on Minimap, so it is read through a field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> Explored =
            AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");

        private const float WorldRadius = 10000f;
        private static float _next;
        /// <summary>
        /// -1 never matches a real percent, so the first valid value is always sent.
        /// </summary>
        private static int _sent = -1;
        private static int[] _words;

        internal static void Reset()
        {
            _next = 0f;
            _sent = -1;
        }

        /// <summary>
        /// The first check comes 20 s after start or Reset, then one every 120 s. A value is sent
        /// only when it changes.
        /// </summary>
        internal static void Tick(float now)
        {
            if (_next <= 0f)
            {
                _next = now + 20f;
            }
            if (now < _next)
            {
                return;
            }
            // Rescheduled before the null checks, so a missing map or player waits the full
            // interval too.
            _next = now + 120f;
            Minimap map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null)
            {
                return;
            }
            int percent = Percent(map);
            if (percent < 0 || percent == _sent)
            {
                return;
            }
            _sent = percent;
            Client.Send("explore", delegate (ZPackage w) { w.Write(percent); });
        }

        private static int Percent(Minimap map)
        {
            BitArray bits = Explored(map);
            int size = map.m_textureSize;
            // The bit array must cover every pixel, or the indexing below would run past it.
            if (bits == null || size <= 0 || bits.Length < size * size)
            {
                return -1;
            }
            // Copy the bits out once, then count bit by bit instead of calling Get() per pixel.
            int words = (bits.Length + 31) / 32;
            if (_words == null || _words.Length != words)
            {
                _words = new int[words];
            }
            bits.CopyTo(_words, 0);

            // Only pixels inside the world circle count; those past its edge can never be revealed.
            float width = Mathf.Min(WorldRadius / Mathf.Max(0.01f, map.m_pixelSize), size / 2f);
            float centre = size / 2f;
            long hit = 0;
            long total = 0;
            for (int y = 0; y < size; y++)
            {
                // Measured from the pixel's centre, hence the half-pixel offset.
                float gap = y + 0.5f - centre;
                float inside = width * width - gap * gap;
                if (inside <= 0f)
                {
                    continue;
                }
                float half = Mathf.Sqrt(inside);
                // Keeps only the columns whose pixel centres fall inside the circle on this row.
                int from = Mathf.Max(0, Mathf.CeilToInt(centre - half - 0.5f));
                int to = Mathf.Min(size - 1, Mathf.FloorToInt(centre + half - 0.5f));
                total += to - from + 1;
                int row = y * size;
                for (int x = from; x <= to; x++)
                {
                    int bit = row + x;
                    // Word index is bit/32 and bit position is bit%32, the order BitArray.CopyTo
                    // uses for an int array.
                    if ((_words[bit >> 5] & (1 << (bit & 31))) != 0)
                    {
                        hit++;
                    }
                }
            }
            // Hundredths of a percent. Example: 5000 of 20000 pixels gives 2500, which is 25.00%.
            // The long product cannot overflow.
            return total <= 0 ? -1 : (int)(hit * 10000L / total);
        }
    }
}
