/*
 * Renders the edited NPC into a 512×768 texture with a disabled camera and two lights, all created
 * lazily and limited to one spare layer. Start activates the camera object, and Stop deactivates
 * it. Each Tick frames the NPC from its facing turned by Yaw, moves the NPC's renderers to the
 * spare layer, renders once and restores their layers. NpcPreviewDrag changes Yaw from mouse
 * drags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// A camera rendering the NPC to a texture, pinned to the avatar and followed by the mouse.
    /// </summary>
    internal static class NpcPreview
    {
        private static GameObject _go;
        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// Stays -1 until Ensure picks a layer.
        /// </summary>
        private static int _layer = -1;
        /// <summary>
        /// These lists are cleared and refilled on every call instead of being reallocated.
        /// </summary>
        private static readonly List<Renderer> Renderers = new List<Renderer>();
        private static readonly List<int> OldLayers = new List<int>();
        private static readonly List<SkinnedMeshRenderer> Skins = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Degrees added to the NPC's facing, changed by NpcPreviewDrag.
        /// </summary>
        internal static float Yaw;             // horizontal rotation of the camera

        internal static bool Face;             // frame the head and upper body only

        internal static Texture Texture { get { Ensure(); return _rt; } }

        private static void Ensure()
        {
            // Everything is built once and kept across scene loads.
            if (_go != null) return;
            _go = new GameObject("ValheimNPCs_PreviewCamera");
            Object.DontDestroyOnLoad(_go);

            _rt = new RenderTexture(512, 768, 24);
            _rt.name = "ValheimNPCs_Preview";

            _cam = _go.AddComponent<Camera>();
            _cam.targetTexture = _rt;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.09f, 0.07f, 0.05f, 1f);
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 25f;
            _cam.depth = -50;
            _cam.enabled = false;            // we render manually

            // Looks from layer 31 down to 8, skipping Unity's built-in layers 0–7, and takes the
            // highest unnamed one. Layer 31 is the fallback.
            for (int i = 31; i >= 8 && _layer < 0; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) _layer = i;
            if (_layer < 0) _layer = 31;
            // The camera sees only that layer, so only renderers moved there during Tick appear.
            _cam.cullingMask = 1 << _layer;

            // light, visible ONLY on that layer
            var light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(_go.transform, false);
            light.type = LightType.Point;
            light.range = 6f; light.intensity = 1.4f;
            light.color = new Color(1.0f, 0.93f, 0.82f);
            light.cullingMask = 1 << _layer;

            var keyLight = new GameObject("KeyLight").AddComponent<Light>();
            keyLight.transform.SetParent(_go.transform, false);
            keyLight.transform.localRotation = Quaternion.Euler(25f, -20f, 0f);
            keyLight.type = LightType.Directional;
            keyLight.intensity = 0.9f;
            keyLight.color = new Color(1.0f, 0.95f, 0.88f);
            keyLight.shadows = LightShadows.None;
            keyLight.cullingMask = 1 << _layer;

            // Stays inactive until Start, and Tick does nothing while it is inactive.
            _go.SetActive(false);
        }

        internal static void Start()
        {
            Ensure();
            _go.SetActive(true);
        }

        internal static void Stop()
        {
            if (_go != null) _go.SetActive(false);
        }

        /// <summary>
        /// Height of the body above the ground, from the skinned renderers' bounds;
        /// falls back to 1.9 when the measure is out of range.
        /// </summary>
        private static float BodyHeight(Transform visual, float ground)
        {
            Skins.Clear();
            visual.GetComponentsInChildren<SkinnedMeshRenderer>(false, Skins);
            float topY = float.MinValue;
            foreach (var sr in Skins)
            {
                if (sr == null || !sr.enabled) continue;
                // Renderers less than 0.3 units tall are ignored when finding the top.
                if (sr.bounds.size.y > 0.3f) topY = Mathf.Max(topY, sr.bounds.max.y);
            }
            float measured = topY - ground;
            // For example, a top at 1.85 with ground 0 gives 1.85. With no usable renderer, topY
            // stays float.MinValue, so the measure is out of range and 1.9 is used.
            if (measured > 0.5f && measured < 15f) return measured;
            return 1.9f;
        }

        /// <summary>
        /// Only used in face framing, where it widens the distance and lowers the centre.
        /// </summary>
        internal static bool Portrait;   // changes the framing

        /// <summary>
        /// Render the NPC from its facing turned by Yaw.
        /// With Face set, only the head and upper body are framed; otherwise the full body.
        /// </summary>
        internal static void Tick(Component npc)
        {
            // Nothing is rendered before Start, after Stop, or for a null NPC.
            if (_go == null || !_go.activeSelf || npc == null) return;

            var animator = npc.GetComponentInChildren<Animator>();
            var baseT = animator != null ? animator.transform : npc.transform;

            float height = BodyHeight(baseT, npc.transform.position.y);
            float ground = npc.transform.position.y;

            Vector3 center;
            float distance;
            if (Face) // face and torso only
            {
                var vis = npc.GetComponentInChildren<VisEquipment>();
                var head = vis != null ? vis.m_bodyModel : null;
                if (head != null && head.enabled)
                {
                    // If the body model's top is plausible, it replaces the measured height.
                    float fTop = head.bounds.max.y - ground;
                    if (fTop > 0.5f && fTop < 15f) { height = fTop; }
                }

                // With height 1.9, the centre is at 1.71, and the distance is 1.045, or 1.178 in
                // portrait, with a minimum of 0.6.
                center = new Vector3(npc.transform.position.x, ground + height * 0.90f, npc.transform.position.z);
                distance = Mathf.Max(0.6f, height * (Portrait ? 0.62f : 0.55f));

                // In portrait, the centre drops by 9% of the distance; that is 0.106 with height
                // 1.9.
                if (Portrait) center -= Vector3.up * (distance * 0.09f);
            }
            else          // entire body
            {
                center = new Vector3(npc.transform.position.x, ground + height * 0.5f, npc.transform.position.z);
                // With a 30° field of view, the half-angle is 15°, so the view is 1.2 × height
                // tall at the centre. With height 1.9, the distance is 1.14 / 0.268, about 4.25.
                distance = height * 0.6f / Mathf.Tan(Mathf.Deg2Rad * 30f * 0.5f);
            }

            // With Yaw 0 the camera sits along the NPC's forward direction, facing its front.
            var look = baseT.eulerAngles.y + Yaw;
            var dir = Quaternion.Euler(0f, look, 0f) * Vector3.forward;

            _go.transform.position = center + dir * distance;
            _go.transform.LookAt(center);

            Renderers.Clear();
            OldLayers.Clear();
            npc.GetComponentsInChildren<Renderer>(false, Renderers);
            foreach (var r in Renderers)
            {
                // Original layers are saved in the same order as Renderers so they can be restored
                // by index.
                OldLayers.Add(r.gameObject.layer);
                r.gameObject.layer = _layer;
            }

            // The finally block restores the layers even if Render throws; renderers destroyed
            // meanwhile are skipped.
            try { _cam.Render(); }
            finally
            {
                for (int i = 0; i < Renderers.Count; i++)
                    if (Renderers[i] != null) Renderers[i].gameObject.layer = OldLayers[i];
            }
        }
    }

    internal class NpcPreviewDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
    {
        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            // Each pixel of horizontal drag turns the view by half a degree.
            NpcPreview.Yaw += e.delta.x * 0.5f;
        }
    }
}
