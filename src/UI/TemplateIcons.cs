/*
 * Renders offscreen sprites for the template roster and for NPC face photos. For builds a key from
 * a template's name and icon, decodes the base64 icon and passes it to Compose. Compose, on first
 * use, has Ensure build a hidden rig made of an orthographic camera, a background sprite, a dark
 * bar and a name text on a spare layer. It renders that rig into a shared RenderTexture and copies
 * the pixels into a new sprite through Read. CaptureFace drives NpcPreview into its face mode,
 * crops the output to a centred square, composes it without a name and returns it as base64 PNG.
 * Each cached sprite owns its texture, which For replaces and Forget destroys.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Offline thumbnails for the template roster: the icon image with the name on a
    // dark bar beneath it, rendered by a dedicated camera placed far from the world.
    internal static class TemplateIcons
    {
        /// <summary>
        /// Pixel sizes of the square output; both are 128, so roster icons and face photos can
        /// share the one RenderTexture.
        /// </summary>
        private const int IconSize = 128;
        private const int FaceSize = 128;
        /// <summary>
        /// The rig sits 5000 units up, away from world geometry.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 5000f, 0f);
        /// <summary>
        /// Stays -1 until Ensure picks a layer.
        /// </summary>
        private static int _layer = -1;
        /// <summary>
        /// Keyed by template id; each value pairs the name/icon signature the sprite was built from
        /// with the sprite, whose texture belongs to this cache.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, Sprite>> Cache =
            new Dictionary<string, KeyValuePair<string, Sprite>>();
        private static GameObject _root;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static SpriteRenderer _bg, _bar;
        private static TextMeshPro _text;

        // The thumbnail sprite of a template, cached until its name or icon changes.
        internal static Sprite For(NpcTemplate t)
        {
            // Two icons of equal length are told apart only by their hash, so any name change or
            // almost any icon change gives a new key and forces a rebuild.
            string key = t.name + "|" + (t.icon ?? "").Length + "|"
                + (t.icon ?? "").GetHashCode();
            KeyValuePair<string, Sprite> hit;
            // Reused only when the signature matches and the sprite is still alive; Unity's null
            // check also catches a destroyed sprite.
            if (Cache.TryGetValue(t.id, out hit) && hit.Key == key && hit.Value != null)
                return hit.Value;
            try
            {
                // Null for a missing or undecodable icon, in which case Assets.Icon is drawn as
                // the background.
                Sprite background = Decode(t.icon);
                Sprite s = Compose(background ?? Assets.Icon, t.name);
                // The decoded texture is needed only during the render, because Compose copies the
                // pixels into a texture of its own.
                if (background != null) UnityEngine.Object.Destroy(background.texture);
                // Compose returns null while the font is not ready; the old cache entry is then
                // kept and a later call tries again.
                if (s == null) return null;
                // The replaced sprite's texture came from Read and has no other owner, so it is
                // freed here.
                if (hit.Value != null) UnityEngine.Object.Destroy(hit.Value.texture);
                Cache[t.id] = new KeyValuePair<string, Sprite>(key, s);
                return s;
            }
            catch (Exception ex)
            {
                // Malformed base64 makes Convert.FromBase64String throw; the failure is only
                // logged, and the cache is left as it was.
                Plugin.Log.LogDebug("Ícone do modelo " + t.name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Drops a template's thumbnail and frees its texture; an unknown id does nothing.
        /// </summary>
        internal static void Forget(string id)
        {
            KeyValuePair<string, Sprite> hit;
            if (!Cache.TryGetValue(id, out hit)) return;
            if (hit.Value != null) UnityEngine.Object.Destroy(hit.Value.texture);
            Cache.Remove(id);
        }

        // A square close-up of the NPC's face taken with the preview camera, as a
        // base64 PNG; empty when it cannot be taken. The preview's settings are restored.
        internal static string CaptureFace(NpcComponent npc)
        {
            if (npc == null) return "";
            // Saved so the finally block can restore the preview exactly, on every exit path.
            bool wasFace = NpcPreview.Face, wasPortrait = NpcPreview.Portrait;
            float wasYaw = NpcPreview.Yaw;
            Texture2D framed = null;
            Sprite s = null;
            try
            {
                NpcPreview.Face = true;
                NpcPreview.Portrait = true;
                // The yaw is zeroed so the photo does not depend on the angle the user last left
                // the preview at.
                NpcPreview.Yaw = 0;
                // Start and then one Tick for this NPC leave its framed image in
                // NpcPreview.Texture.
                NpcPreview.Start();
                NpcPreview.Tick(npc);
                var rt = NpcPreview.Texture as RenderTexture;
                if (rt == null) return "";
                // Centred square crop: a 256×192 texture gives side 192 and a rect starting at x
                // 32, y 0.
                int side = Mathf.Min(rt.width, rt.height);
                framed = Read(rt, new RectInt((rt.width - side) / 2, (rt.height - side) / 2,
                    side, side));
                var face = Sprite.Create(framed, new Rect(0, 0, side, side),
                    new Vector2(0.5f, 0.5f));
                // Without a name there is no bar or text; the face only fills the frame at
                // FaceSize.
                s = Compose(face, null, FaceSize);
                // Only the sprite wrapper goes here; its texture, framed, is freed in the finally
                // block.
                UnityEngine.Object.Destroy(face);
                byte[] png = s != null ? Assets.EncodePng(s.texture) : null;
                return png != null ? Convert.ToBase64String(png) : "";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Foto do NPC: " + ex.Message);
                return "";
            }
            finally
            {
                // The preview stays running while the dress window uses it.
                if (!DressWindow.IsOpen) NpcPreview.Stop();
                NpcPreview.Face = wasFace;
                NpcPreview.Portrait = wasPortrait;
                NpcPreview.Yaw = wasYaw;
                // Temporary textures are freed on every path, so no Unity object outlives the
                // call; the caller gets only a string.
                if (framed != null) UnityEngine.Object.Destroy(framed);
                if (s != null) UnityEngine.Object.Destroy(s.texture);
            }
        }

        // A base64 PNG as a sprite; null when empty or not decodable.
        private static Sprite Decode(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Convert.FromBase64String throws on malformed text, and the exception reaches For's
            // catch.
            if (!Assets.DecodePng(tex, Convert.FromBase64String(b64)))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            // The rect uses the texture's size after decoding, so the sprite covers the whole
            // decoded image.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
        }

        // Builds the camera, background, name bar and name text once, on a layer of
        // their own. Fails while the font is not yet available.
        private static bool Ensure()
        {
            if (_root != null)
                return true;
            TMP_FontAsset font = V.Font;
            // Nothing is built without the font, so a later call tries again from the start.
            if (font == null)
                return false;

            // An unnamed layer, searched from the top down.
            for (int l = 31; l >= 8 && _layer < 0; l--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                    _layer = l;
            // When every layer from 8 to 31 has a name, layer 30 is used anyway.
            if (_layer < 0)
                _layer = 30;

            _root = new GameObject("ValheimNPCs_TemplateIcons");
            // Kept across scene loads, so the _root check above stays valid for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.transform.position = Origin;

            _cam = new GameObject("Camera").AddComponent<Camera>();
            _cam.transform.SetParent(_root.transform, false);
            _cam.transform.localPosition = new Vector3(0, 0, -5f);
            _cam.orthographic = true;
            // Half-height 0.5 with aspect 1 frames exactly a 1×1 unit square centred on the root,
            // which the background scale, bar and text are sized to.
            _cam.orthographicSize = 0.5f;
            _cam.aspect = 1;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear leaves any pixel not covered by the rig at alpha 0.
            _cam.backgroundColor = new Color(0, 0, 0, 0);
            // Only the rig's layer is drawn, so nothing else in the scene appears in the icon.
            _cam.cullingMask = 1 << _layer;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 20;
            _cam.enabled = false;  // renderiza bajo demanda

            _bg = new GameObject("Background").AddComponent<SpriteRenderer>();
            _bg.transform.SetParent(_root.transform, false);
            var pixel = new Texture2D(4, 4);
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++)
                px[i] = Color.white;
            pixel.SetPixels(px);
            pixel.Apply();
            _bar = new GameObject("Bar").AddComponent<SpriteRenderer>();
            _bar.transform.SetParent(_root.transform, false);
            // A 4×4 white texture at 4 pixels per unit makes a 1×1 unit sprite that the tint and
            // scale below turn into the bar.
            _bar.sprite = Sprite.Create(pixel, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
            _bar.color = new Color(0, 0, 0, 0.72f);
            // Centre -0.36 with height 0.28 puts the bar from -0.5 to -0.22, along the bottom edge
            // of the frame, slightly in front of the background.
            _bar.transform.localPosition = new Vector3(0, -0.36f, -0.01f);
            _bar.transform.localScale = new Vector3(1, 0.28f, 1);
            _bar.sortingOrder = 1;
            _text = new GameObject("Name").AddComponent<TextMeshPro>();
            _text.transform.SetParent(_root.transform, false);
            _text.transform.localPosition = new Vector3(0, -0.36f, -0.02f);
            // The text box is a little smaller than the bar, so it sits inside it with a margin.
            _text.rectTransform.sizeDelta = new Vector2(0.94f, 0.26f);
            _text.font = font;
            _text.alignment = TextAlignmentOptions.Center;
            // The name shrinks between sizes 2.2 and 0.6 to fit, wraps, and past that is cut off.
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 0.6f;
            _text.fontSizeMax = 2.2f;
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.overflowMode = TextOverflowModes.Truncate;
            _text.color = V.Gold;
            _text.sortingOrder = 2;

            // Inactive children are included so every part of the rig lands on the camera's layer.
            foreach (Transform child in _root.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = _layer;
            // The rig stays hidden between renders; Compose activates it only around Render.
            _root.SetActive(false);
            return true;
        }

        // Renders the background scaled to fill the frame, with the name bar when a
        // name is given, into a new sprite of the given size.
        private static Sprite Compose(Sprite background, string name, int size = IconSize)
        {
            if (!Ensure())
                return null;
            // The texture is recreated only when the requested size differs from the current one.
            if (_rt == null || _rt.width != size)
            {
                if (_rt != null) _rt.Release();
                _rt = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32);
            }
            // A null background shows nothing, and the previous scale is then left unchanged.
            _bg.sprite = background;
            if (background != null)
            {
                Vector3 bounds = background.bounds.size;
                // Scaling by the inverse of the sprite's bounds fills the 1×1 frame, stretching if
                // needed: bounds 2×1 give a scale of 0.5×1. The 0.0001 floor avoids dividing by
                // zero.
                _bg.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, bounds.x),
                    1f / Mathf.Max(0.0001f, bounds.y), 1);
            }
            bool withName = !string.IsNullOrEmpty(name);
            _bar.gameObject.SetActive(withName);
            _text.gameObject.SetActive(withName);
            if (withName)
                _text.text = name;
            _root.SetActive(true);
            try
            {
                if (withName)
                    _text.ForceMeshUpdate();
                _cam.targetTexture = _rt;
                _cam.Render();
                // Read makes a fresh texture each call, so the returned sprite's texture belongs
                // to the caller.
                return Sprite.Create(Read(_rt, new RectInt(0, 0, size, size)),
                    new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                // Runs even if rendering throws, so the rig never stays visible or bound to the
                // texture.
                _cam.targetTexture = null;
                _root.SetActive(false);
            }
        }

        private static Texture2D Read(RenderTexture rt, RectInt r)
        {
            // ReadPixels reads from the active RenderTexture, so it is switched temporarily and
            // restored afterwards for other rendering.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(r.width, r.height, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            return tex;
        }
    }
}
