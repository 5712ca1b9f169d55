using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNPCs.UI
{
    // War markers in the world around you: each side's banner and any conquest point,
    // ringed on the ground in the colour of whoever holds it. Populates itself from
    // Client.MyWarZones.
    internal class WarField : MonoBehaviour
    {
        /// <summary>
        /// Ring radii in metres, passed to TerritoryBorders.Create.
        /// </summary>
        private const float BannerReach = 6f;
        private const float PointReach = 10f;

        private float _next;
        private readonly Dictionary<string, Mark> _marks = new Dictionary<string, Mark>();

        private class Mark
        {
            public GameObject Ring;
            public GameObject Model;
            public string Key; // rebuilt when any of these change
        }

        private void Update()
        {
            // Markers are reconciled twice a second, not every frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            var wanted = new HashSet<string>();
            var me = Player.m_localPlayer;
            if (me != null && Client.Ready)
            {
                var p = me.transform.position;
                foreach (var w in Client.MyWarZones)
                {
                    // Horizontal distance only; height is ignored.
                    float dx = p.x - w.zoneX, dz = p.z - w.zoneZ;
                    // Only the war you are INSIDE (plus the strip just outside) gets
                    // markers. Drawing every challenge on the server put flags and rings
                    // for wars on the other side of the world on top of your own —
                    // the "ghost" banner problem.
                    float near = w.zoneRadius + 120f;
                    if (dx * dx + dz * dz > near * near) continue;
                    Banner(wanted, w, 1);
                    Banner(wanted, w, 2);
                    if (w.points != null)
                        for (int i = 0; i < w.points.Count; i++)
                        {
                            var pt = w.points[i];
                            string id = $"{w.id}:p{i}";
                            wanted.Add(id);
                            Place(id, new Vector3(pt.x, V.GroundY(pt.x, pt.z), pt.z),
                                  PointReach, WarHud.SideColor(w, pt.owner), null);
                        }
                }
            }
            // Iterates a copy because entries are removed while looping. With no player or client
            // not ready, nothing is wanted and every marker is destroyed.
            foreach (var id in new List<string>(_marks.Keys))
                if (!wanted.Contains(id)) { Remove(_marks[id]); _marks.Remove(id); }
        }

        void Banner(HashSet<string> wanted, GuildWar w, int side)
        {
            float x = side == 1 ? w.aBannerX : w.dBannerX;
            float z = side == 1 ? w.aBannerZ : w.dBannerZ;
            // A banner at exactly (0, 0) is treated as not placed and gets no marker.
            if (x == 0 && z == 0) return;
            // Down while the timestamp is still ahead of Client.Now. A downed banner gets a grey
            // ring and no crest model.
            bool down = (side == 1 ? w.aBannerDown : w.dBannerDown) > Client.Now;
            string id = $"{w.id}:b{side}";
            wanted.Add(id);
            Place(id, new Vector3(x, V.GroundY(x, z), z), BannerReach,
                  down ? new Color(0.45f, 0.42f, 0.38f) : WarHud.SideColor(w, side),
                  down ? null : Client.CrestOf(side == 1 ? w.attackerId : w.defenderId));
        }

        void Place(string id, Vector3 at, float radius, Color color, string crest)
        {
            // Position is rounded to whole metres, so 12.4 and 12.6 give "12" and "13". Moves that
            // keep the same rounded value do not rebuild the marker.
            string key = $"{at.x:0}|{at.z:0}|{ColorUtility.ToHtmlStringRGB(color)}|{crest}";
            Mark m;
            // A ring destroyed elsewhere forces a rebuild even when the key still matches.
            if (_marks.TryGetValue(id, out m) && m.Key == key && m.Ring != null) return;
            // The old ring and model go before the replacement is made, so a rebuilt id never
            // holds two sets.
            if (m != null) Remove(m);
            // A ring on the terrain in the given colour, plus the banner model when there is a crest.
            m = new Mark { Key = key, Ring = TerritoryBorders.Create(at, radius, color),
                           Model = Model(crest, at) };
            _marks[id] = m;
        }

        // The owner's banner with their crest, copied from the guild banner prefab.
        // Colliders and every script but the crest ones are stripped from the copy.
        static GameObject Model(string crest, Vector3 at)
        {
            // Prefers the stand prefab and falls back to the plain one. No model when the crest is
            // empty or neither prefab exists.
            var src = GuildBannerPiece.StandPrefab != null ? GuildBannerPiece.StandPrefab : GuildBannerPiece.Prefab;
            if (string.IsNullOrEmpty(crest) || src == null) return null;
            // Set only around this Instantiate; finally clears it even if Instantiate throws, so
            // later spawns are unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(src, at, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            go.name = "ValheimNPCs_WarBanner";
            // Without colliders the copy cannot block movement or clicks.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(b is CrestCloth) && !(b is CrestEmblem)) UnityEngine.Object.Destroy(b);
            // Activated only after the strip has been queued.
            go.SetActive(true);
            go.AddComponent<CrestPending>().Crest = crest;
            return go;
        }

        static void Remove(Mark m)
        {
            if (m.Ring != null) UnityEngine.Object.Destroy(m.Ring);
            if (m.Model != null) UnityEngine.Object.Destroy(m.Model);
        }
    }
}
