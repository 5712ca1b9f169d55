using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimNPCs;

// As peças prontas dos modelos (madeira, ferro, dourado, corda...) vêm do recurso embutido
// banner_models.bin, lido uma vez só.
internal static partial class BannerModels
{
    private const string PartsResource = "ValheimNPCs.banner_models.bin";

    /// <summary>
    /// A named model part ("stand.wood", "ring_x.metal"...), or null when the resource lacks it.
    /// The resource holds a count, then per part its name, vertex count, positions, normals, UVs,
    /// index count and indices (little-endian, as BinaryWriter writes them).
    /// </summary>
    private static ModelPart Model(string name)
    {
        if (_parts == null)
        {
            _parts = new Dictionary<string, ModelPart>();
            try
            {
                using var st = Assembly.GetExecutingAssembly().GetManifestResourceStream(PartsResource);
                if (st != null) Read(new BinaryReader(st));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Banners: peças dos modelos não lidas: " + e.Message);
            }
        }
        return name != null && _parts.TryGetValue(name, out var p) ? p : null;
    }

    private static void Read(BinaryReader r)
    {
        for (int count = r.ReadInt32(), i = 0; i < count; i++)
        {
            string name = r.ReadString();
            int n = r.ReadInt32();
            var p = new ModelPart { V = new Vector3[n], N = new Vector3[n], Uv = new Vector2[n] };
            for (int a = 0; a < n; a++) p.V[a] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int a = 0; a < n; a++) p.N[a] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int a = 0; a < n; a++) p.Uv[a] = new Vector2(r.ReadSingle(), r.ReadSingle());
            p.Idx = new int[r.ReadInt32()];
            for (int a = 0; a < p.Idx.Length; a++) p.Idx[a] = r.ReadInt32();
            _parts[name] = p;
        }
    }
}
