using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    /// <summary>
    /// The guild's mirrored capes: one copy of each base cape the guild cape looks name
    /// (CapeLinen, CapeLox...), with its own cloth mesh whose UVs read the right way round from
    /// behind, so the crest painted on it is never flipped. Members draw the copy (HashOf);
    /// CrestPainter paints it through InfoOf.
    /// </summary>
    internal static class GuildCapeMirror
    {
        internal const string Prefix = "ValheimNPCs_GuildCape_";

        /// <summary>
        /// What CrestPainter needs of a mirrored cloth: its base cape, the crest's width over
        /// height, and the UV rectangle the cloth covers.
        /// </summary>
        internal class Info
        {
            internal string Base;
            internal float Aspect;
            internal Rect Area;
        }

        private static GameObject _holder;
        // Cópias já feitas, pelo nome da capa base; e as infos pelo nome da malha espelhada.
        private static readonly Dictionary<string, GameObject> Mirrors = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Info> ByMesh = new Dictionary<string, Info>();
        private static readonly Dictionary<string, string> OriginalMeshes = new Dictionary<string, string>();

        private static string MirrorName(string baseCape) { return Prefix + baseCape; }

        /// <summary>
        /// Makes the copies missing from this ObjectDB and puts them in its hash table only (not in
        /// m_items, so no list of items shows them). Safe to call every pass and with null.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            var byHash = Traverse.Create(db).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
            foreach (string baseCape in Looks.GuildCapeLooks().Select(Looks.CapeBaseOf).Distinct())
            {
                int hash = StringExtensionMethods.GetStableHashCode(MirrorName(baseCape));
                if (byHash != null && byHash.TryGetValue(hash, out var known) && known != null) continue;
                var mirror = Make(db, baseCape);
                if (mirror != null && byHash != null) byHash[hash] = mirror;
            }
        }

        // Clona a capa base num holder inativo e troca a malha do pano pela espelhada.
        private static GameObject Make(ObjectDB db, string baseCape)
        {
            if (Mirrors.TryGetValue(baseCape, out var made) && made != null) return made;
            var prefab = db.GetItemPrefab(baseCape);
            var cloth = prefab != null ? MainCloth(prefab) : null;
            if (cloth == null || cloth.sharedMesh == null) return null;
            if (_holder == null)
            {
                // Inativo, pra cópia nunca rodar no mundo; sobrevive às trocas de cena.
                _holder = new GameObject("ValheimNPCs_GuildCapes");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            var go = Object.Instantiate(prefab, _holder.transform, false);
            go.name = MirrorName(baseCape);
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = go;
            var sk = MainCloth(go);
            var original = cloth.sharedMesh;
            var mesh = Object.Instantiate(original);
            mesh.name = go.name + "_cloth";
            sk.sharedMesh = mesh;
            OriginalMeshes[baseCape] = original.name;
            ByMesh[mesh.name] = Mirror(mesh, baseCape);
            Mirrors[baseCape] = go;
            return go;
        }

        /// <summary>
        /// Flips u and v inside the UV box where they run against the cloth's side and up axes,
        /// and measures the crest's aspect from the cloth's size, as the UV bake does.
        /// </summary>
        private static Info Mirror(Mesh mesh, string baseCape)
        {
            var info = new Info { Base = baseCape, Aspect = 1f, Area = new Rect(0f, 0f, 1f, 1f) };
            if (!mesh.isReadable || mesh.vertexCount == 0 || mesh.uv.Length != mesh.vertexCount) return info;
            var verts = mesh.vertices;
            var uvs = mesh.uv;
            var box = mesh.bounds;
            int up = box.size.z >= box.size.y ? 2 : 1;
            float u0 = uvs.Min(p => p.x), u1 = uvs.Max(p => p.x), v0 = uvs.Min(p => p.y), v1 = uvs.Max(p => p.y);
            // Sentido de cada eixo do UV: covariância com a posição do vértice. A capa é vista de
            // costas, então o u cresce com -x.
            double mx = verts.Average(p => p.x), mh = verts.Average(p => p[up]), mu = uvs.Average(p => p.x), mv = uvs.Average(p => p.y);
            double cu = 0d, cv = 0d;
            for (int i = 0; i < verts.Length; i++)
            {
                cu += (mx - verts[i].x) * (uvs[i].x - mu);
                cv += (verts[i][up] - mh) * (uvs[i].y - mv);
            }
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = new Vector2(cu < 0d ? u0 + u1 - uvs[i].x : uvs[i].x, cv < 0d ? v0 + v1 - uvs[i].y : uvs[i].y);
            mesh.uv = uvs;
            info.Area = Rect.MinMaxRect(u0, v0, u1, v1);
            info.Aspect = Mathf.Clamp(box.size.x / Mathf.Max(0.0001f, box.size[up]), 0.3f, 2f);
            return info;
        }

        /// <summary>
        /// The hash a member's shoulder slot draws: the mirrored copy once it exists, the base cape
        /// until then.
        /// </summary>
        internal static int HashOf(string baseCape)
        {
            return StringExtensionMethods.GetStableHashCode(Mirrors.TryGetValue(baseCape ?? "", out var go) && go != null
                ? MirrorName(baseCape) : baseCape ?? "");
        }

        // Nome da malha do pano da capa base, pra achar a textura original dela.
        internal static string OriginalMeshName(string baseCape)
        {
            return baseCape != null && OriginalMeshes.TryGetValue(baseCape, out var name) ? name : "";
        }

        /// <summary>
        /// The cape's cloth: the skinned renderer with a Cloth component, or else the one with the
        /// most vertices. Null when the object has none.
        /// </summary>
        internal static SkinnedMeshRenderer MainCloth(GameObject go)
        {
            if (go == null) return null;
            var all = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r != null && r.sharedMesh != null).ToList();
            return all.FirstOrDefault(r => r.GetComponent("Cloth") != null)
                ?? all.OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
        }

        // Só as malhas espelhadas têm info; a cópia de uma instância "(Clone)" conta como a mesma.
        internal static Info InfoOf(Mesh mesh)
        {
            if (mesh == null) return null;
            return ByMesh.TryGetValue(mesh.name.Replace("(Clone)", "").Trim(), out var info) ? info : null;
        }
    }
}
