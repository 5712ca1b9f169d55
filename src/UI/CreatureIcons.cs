using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// Ícone de criatura desenhado a partir do próprio prefab.
    ///
    /// O corpo é montado num estúdio longe da cena, numa camada só dele, e uma câmera própria o
    /// renderiza numa textura, com uma luz própria e ambiente fixo (as configurações da cena são
    /// restauradas logo depois).
    ///
    /// Antes de medir, o corpo é posado. Só MeshRenderer/SkinnedMeshRenderer entram no recorte.
    /// </summary>
    internal class CreatureIcons : MonoBehaviour
    {
        /// <summary>
        /// Side in pixels of both the render texture and the sprite.
        /// </summary>
        private const int Size = 128;

        /// <summary>Onde o estúdio é montado, longe da cena.</summary>
        private static readonly Vector3 Origin = new Vector3(0f, 6000f, 0f);

        /// <summary>
        /// Keys ignore case. A failed render is stored as null, so that prefab is never drawn
        /// again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static readonly Queue<KeyValuePair<string, Action<Sprite>>> Pending =
            new Queue<KeyValuePair<string, Action<Sprite>>>();

        private static CreatureIcons _runner;
        private static Camera _cam;
        private static Light _light;
        private static RenderTexture _rt;
        private static int _layer = -1;

        /// <summary>Ícone do <paramref name="prefab"/> (em cache); o desenho lê ZNetScene e é feito
        /// nos próximos Updates.</summary>
        internal static void Request(string prefab, Action<Sprite> done)
        {
            // A cached null returns without calling done, so a caller never hears about a prefab
            // that has no icon.
            if (String.IsNullOrEmpty(prefab) || done == null) return;
            if (Cache.TryGetValue(prefab, out Sprite hit))
            {
                if (hit != null) done(hit);
                return;
            }
            Pending.Enqueue(new KeyValuePair<string, Action<Sprite>>(prefab, done));
            // The runner is created on first use and survives scene loads, so the queue keeps
            // draining.
            if (_runner == null)
            {
                var go = new GameObject("ValheimNPCs_CreatureIcons");
                DontDestroyOnLoad(go);
                _runner = go.AddComponent<CreatureIcons>();
            }
        }

        private void Update()
        {
            int rendered = 0;
            while (Pending.Count > 0)
            {
                KeyValuePair<string, Action<Sprite>> req = Pending.Peek();
                // Peek, not Dequeue: a request stopped by the per-frame limit stays at the head
                // for the next Update. Repeats of a key drawn earlier are answered from the cache
                // and don't count toward the limit.
                if (!Cache.TryGetValue(req.Key, out Sprite icon))
                {
                    if (rendered++ >= 2) break;             // no máximo dois estúdios por frame
                    icon = Render(req.Key);
                    Cache[req.Key] = icon;
                }
                Pending.Dequeue();
                // A null icon drops the request, and its callback is never called.
                if (icon == null) continue;
                // A throwing callback is only logged, so the rest of the queue still drains.
                try { req.Value(icon); }
                catch (Exception e) { Plugin.Log.LogDebug("Ícone de criatura: " + e.Message); }
            }
        }

        /// <summary>Câmera e luz próprias, criadas uma vez.</summary>
        private static void Ensure()
        {
            if (_cam != null) return;
            // Primeira camada sem nome, de cima para baixo; sem nenhuma, a 29.
            for (int n = 31; n >= 8 && _layer < 0; n--) if (String.IsNullOrEmpty(LayerMask.LayerToName(n))) _layer = n;
            if (_layer < 0) _layer = 29;
            var go = new GameObject("ValheimNPCs_CreatureIconCam");
            DontDestroyOnLoad(go);
            go.transform.position = Origin;
            _rt = new RenderTexture(Size, Size, 24) { name = "ValheimNPCs_CreatureIcon" };
            _cam = go.AddComponent<Camera>();
            _cam.targetTexture = _rt;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Zero alpha leaves everything outside the body transparent in the icon.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.fieldOfView = 28f;
            _cam.cullingMask = 1 << _layer;
            // Disabled so the camera renders only on the explicit Render call in Shoot.
            _cam.enabled = false;
            var litGo = new GameObject("Light");
            litGo.transform.SetParent(go.transform, false);
            _light = litGo.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.intensity = 1.1f;
            _light.shadows = LightShadows.None;
            _light.cullingMask = 1 << _layer;
            _light.enabled = false;
        }

        /// <summary>Dispara com a luz acesa, sem névoa e com ambiente fixo; as configurações de
        /// renderização da cena voltam logo em seguida.</summary>
        private static void Shoot()
        {
            bool fog = RenderSettings.fog;
            AmbientMode ambMode = RenderSettings.ambientMode;
            Color ambColor = RenderSettings.ambientLight;
            float ambIntensity = RenderSettings.ambientIntensity;
            // The finally block restores the scene's fog and ambient even if Render throws.
            try
            {
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.42f, 0.40f, 0.38f);
                RenderSettings.ambientIntensity = 1f;
                _light.enabled = true;
                _cam.Render();
            }
            finally
            {
                _light.enabled = false;
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambMode;
                RenderSettings.ambientLight = ambColor;
                RenderSettings.ambientIntensity = ambIntensity;
            }
        }

        private static Sprite Render(string key)
        {
            if (ZNetScene.instance == null) return null;
            var prefab = ZNetScene.instance.GetPrefab(key);
            if (prefab == null || NpcBody.VisualOf(prefab) == null) return null;
            Ensure();

            GameObject body = null;
            try
            {
                body = NpcBody.BuildCreature(prefab, null, 1f);
                body.transform.position = Origin + new Vector3(0f, 0f, 30f);
                // A 160° yaw turns the body's front toward -Z, the side the camera sits on.
                body.transform.rotation = Quaternion.Euler(0f, 160f, 0f);
                // Inactive children get the layer too, so nothing that switches on while posing
                // escapes the cull mask.
                foreach (var t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _layer;
                return ShootWhole(body);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ícone de " + key + ": " + e.Message);
                return null;
            }
            finally
            {
                if (body != null)
                {
                    // Destroy only takes effect at the end of the frame. Deactivating first keeps
                    // the body from running or rendering until then.
                    body.SetActive(false);
                    Destroy(body);
                }
            }
        }

        /// <summary>Enquadra o corpo inteiro: caixa das malhas ativas, ajustada numa esfera.</summary>
        private static Sprite ShootWhole(GameObject body)
        {
            Pose(body);
            var b = default(Bounds);
            bool any = false;
            foreach (var rend in body.GetComponentsInChildren<Renderer>())
            {
                if (!rend.enabled) continue;
                // Só malha: partículas, decals e afins ficam fora do recorte.
                if (!(rend is SkinnedMeshRenderer) && !(rend is MeshRenderer)) continue;
                // Seeded from the first renderer, because default(Bounds) would stretch the box to
                // the world origin.
                if (!any) b = rend.bounds; else b.Encapsulate(rend.bounds);
                any = true;
            }
            if (!any) return null;
            var e = b.extents;
            // Radius is the largest half-extent times 1.15, but at least 0.2. Extents (0.5, 1.0,
            // 0.4) give 1.15.
            return Snapshot(b.center, Mathf.Max(Mathf.Max(e.y, Mathf.Max(e.x, e.z)) * 1.15f, 0.2f), 0.30f);
        }

        /// <summary>Avança o animator uma vez e mantém as skinned mesh atualizadas fora da tela.</summary>
        private static void Pose(GameObject body)
        {
            var anim = body.GetComponentInChildren<Animator>();
            // Update(0) evaluates the animator without advancing time. updateWhenOffscreen makes
            // the skinned bounds follow that pose instead of the bind pose.
            if (anim != null) anim.Update(0f);
            foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer>()) smr.updateWhenOffscreen = true;
        }

        private static Sprite Snapshot(Vector3 center, float radius, float lift)
        {
            // Distance at which the sphere fills the vertical field of view. With a 28° FOV, tan
            // 14° is about 0.249, so radius 1.15 gives about 4.6.
            float dist = radius / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // A lift of 0.30 puts the camera in front on -Z and looks down about 17°.
            Vector3 dir = new Vector3(0f, lift, -1f).normalized;
            _cam.transform.position = center + dir * dist;
            _cam.transform.LookAt(center);
            // Near and far span three radii on each side of the centre. Near never drops below
            // 0.02.
            _cam.nearClipPlane = Mathf.Max(0.02f, dist - radius * 3f);
            _cam.farClipPlane = dist + radius * 3f;
            _light.transform.rotation = Quaternion.Euler(35f, -25f, 0f);

            Shoot();

            // ReadPixels reads from RenderTexture.active, so it is pointed at _rt and set back
            // afterwards.
            var prevRT = RenderTexture.active;
            try
            {
                RenderTexture.active = _rt;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                RenderTexture.active = prevRT;
            }
        }
    }
}
