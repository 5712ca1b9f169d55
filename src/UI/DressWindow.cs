/*
 * Lets an admin restyle an NPC: model, gear per slot, skin and hair color, with a preview that can
 * be turned. Open loads the NPC into NpcEditor, builds the window skeleton once, and RebuildAll
 * redraws its content. Later edits redraw only what they touch: RebuildSlots the slot list,
 * RebuildGrid the grid header and items, FillGrid the items alone. All state is static, so there
 * is a single window. Update closes it when the target becomes invalid, Escape is pressed or the
 * player walks away, and otherwise ticks the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// Mesa de vestir: título, modelo, preview giratório, peças por slot, cores de pele e cabelo
    /// e a grade de peças do slot escolhido. Layout em auto-layout: linhas, colunas e caixas
    /// empilham sozinhas.
    /// </summary>
    internal class DressWindow : MonoBehaviour
    {
        private const float WinW = 1420f, WinH = 800f, LeftW = 330f, PreviewW = 300f;

        internal static bool IsOpen;

        private static RectTransform _root, _body, _slots, _gridHead, _grid;
        private static TMPro.TMP_Text _title, _hover;
        /// <summary>
        /// Selected slot; set to the first slot only while null, so the choice carries over to
        /// later openings and to other NPCs.
        /// </summary>
        private static NpcEditor.Slot _slot;
        private static string _search = "";
        /// <summary>
        /// Holds the model tabs in model order, male at index 0 and female at 1; SetModel relies on
        /// index equal to model number.
        /// </summary>
        private static readonly List<UnityEngine.UI.Button> _modelButtons = new List<UnityEngine.UI.Button>();

        internal static void Open(NpcComponent npc)
        {
            // Only an admin who can build may open it, and only for an NPC with a ZDO; otherwise
            // the call does nothing.
            if (!Client.IsAdmin || npc == null || npc.Zdo == null || !V.CanBuild) return;
            NpcWindow.Close();
            ConfigWindow.Close();

            NpcEditor.Load(npc);
            NpcEditor.Claim();
            if (_slot == null) _slot = NpcEditor.Slots[0];

            if (_root == null) Build();

            NpcPreview.Start();
            _root.gameObject.SetActive(true);
            IsOpen = true;
            RebuildAll();
        }

        /// <summary>
        /// Can run when already closed, and then only stops the preview and hides the root. When
        /// open, it records the closing frame in UiState and registers the edited NPC through
        /// Client if the editor still holds a valid target.
        /// </summary>
        internal static void Close()
        {
            if (IsOpen)
            {
                UiState.ClosedFrame = Time.frameCount;
                if (NpcEditor.Valid) Client.RegisterNpc(NpcEditor.Target);
            }
            NpcPreview.Stop();
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!IsOpen) return;
            var me = Player.m_localPlayer;
            // Any of these closes the window: no root, no local player, an invalid editor target,
            // Escape, or the player more than 30 units from the NPC.
            if (_root == null || me == null || !NpcEditor.Valid
                || Input.GetKeyDown(KeyCode.Escape)
                || Vector3.Distance(me.transform.position, NpcEditor.Target.transform.position) > 30f)
            { Close(); return; }

            NpcPreview.Tick(NpcEditor.Target);
        }

        private static void Build()
        {
            _root = V.Window(V.Canvas, "ValheimNPCs_DressWindow",
                new Vector2(WinW, WinH), Vector2.zero, () => Close(), out _title);
            _body = V.Body(_root);
        }

        /// <summary>
        /// Clears the body and recreates every row; used on open and for changes that reach beyond
        /// slots and grid, such as copying the player's look or toggling face/body, whose button
        /// label depends on NpcPreview.Face.
        /// </summary>
        private static void RebuildAll()
        {
            V.Clear(_body);
            _modelButtons.Clear();
            _title.text = Translations.F("dress_title", NpcEditor.Target.Name);

            var modelRow = V.Row(_body, 8f, 40f);
            _modelButtons.Add(V.Tab(modelRow, Translations.Get("model_male"), NpcEditor.Model == 0,
                () => SetModel(0)));
            _modelButtons.Add(V.Tab(modelRow, Translations.Get("model_female"), NpcEditor.Model == 1,
                () => SetModel(1)));
            V.Space(modelRow, 16f);
            V.Button(modelRow, Translations.Get("btn_copy_look"), () => { NpcEditor.CopyMyLook(); RebuildAll(); });
            V.Button(modelRow, Translations.Get("btn_clear_gear"),
                () => { NpcEditor.ClearGear(); RebuildSlots(); RebuildGrid(); });
            V.Flex(modelRow);
            V.Button(modelRow, Translations.Get("btn_go_config"),
                () => ConfigWindow.Open(NpcEditor.Target));

            // Três colunas: preview (arrastar gira), slots com as cores embaixo, e a grade de peças.
            var middle = V.Row(_body, 12f, -1f);
            V.Size(middle, -1f, -1f, -1f, 1f);
            var middleLayout = middle.GetComponent<HorizontalLayoutGroup>();
            middleLayout.childAlignment = TextAnchor.UpperLeft;
            middleLayout.childForceExpandHeight = true;

            var left = V.Column(middle, 6f);
            V.Size(left, PreviewW);

            var previewBox = V.Box(left, 4);
            V.Size(previewBox, -1f, -1f, -1f, 1f);
            var previewImage = V.Rect(previewBox, "Preview").gameObject.AddComponent<RawImage>();
            previewImage.texture = NpcPreview.Texture;
            previewImage.gameObject.AddComponent<NpcPreviewDrag>();
            var previewLayout = previewImage.gameObject.AddComponent<LayoutElement>();
            previewLayout.preferredWidth = 292;
            previewLayout.preferredHeight = 438;    // proporção 2:3
            previewLayout.flexibleHeight = 1f;
            V.Label(left, Translations.Get("preview_drag"), 14f, V.Muted,
                TMPro.TextAlignmentOptions.Center, false);
            var rot = V.Row(left, 4f, 38f);
            V.Button(rot, "<", () => NpcPreview.Yaw -= 45f, 60f);
            V.Button(rot, Translations.Get(NpcPreview.Face ? "preview_body" : "preview_face"),
                () => { NpcPreview.Face = !NpcPreview.Face; RebuildAll(); }, 160f);
            V.Button(rot, ">", () => NpcPreview.Yaw += 45f, 60f);

            var center = V.Column(middle, 6f);
            V.Size(center, LeftW);
            _slots = V.Scroll(center, false, default(Vector2), 120f);

            var sliders = V.Box(center, 10, 2f);
            ColorRows(sliders, "lbl_skin", () => NpcEditor.Skin, v => NpcEditor.Skin = v);
            V.Space(sliders, -1f, 4f);
            ColorRows(sliders, "lbl_hair_color", () => NpcEditor.HairColor, v => NpcEditor.HairColor = v);

            var right = V.Column(middle, 6f);
            V.Size(right, -1f, -1f, 1f, -1f);
            _gridHead = V.Row(right, 8f, 40f);
            _hover = V.Label(right, " ", 17f, V.Gold, TMPro.TextAlignmentOptions.Left);
            V.Size(_hover, -1f, 24f, -1f, -1f);                 // altura FIXA
            _grid = V.Scroll(right, true, new Vector2(104f, 124f), 120f);

            RebuildSlots();
            RebuildGrid();
            // Forces the layout at once so the new rows have their sizes in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// Does nothing when the model is unchanged; otherwise applies the look and moves the tab
        /// highlight without a rebuild.
        /// </summary>
        private static void SetModel(int m)
        {
            if (NpcEditor.Model == m) return;
            NpcEditor.Model = m;
            NpcEditor.ApplyLook();
            for (int i = 0; i < _modelButtons.Count; i++) V.Mark(_modelButtons[i], i == m);
        }

        private static void RebuildSlots()
        {
            V.Clear(_slots);
            foreach (var s in NpcEditor.Slots)
            {
                var sl = s;
                var line = V.Row(_slots, 6f, 52f);
                V.Icon(line, ItemUtil.Icon(sl.Value), 46f);
                string equipped = String.IsNullOrEmpty(sl.Value)
                    ? Translations.Get("none")
                    : ItemUtil.ItemName(sl.Value);
                // Picking a slot clears the search and redraws the list, so the highlight moves,
                // and the grid, which then lists the new slot's options.
                var b = V.Button(line, "<b>" + Translations.Get(sl.Key) + "</b>  <size=14>" + equipped + "</size>",
                    () => { _slot = sl; _search = ""; RebuildSlots(); RebuildGrid(); }, 240f, 46f);
                var label = b.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (label != null) label.alignment = TMPro.TextAlignmentOptions.Left;
                V.Mark(b, s == _slot);
            }
        }

        private static void RebuildGrid()
        {
            var s = _slot ?? NpcEditor.Slots[0];
            V.Clear(_gridHead);
            V.Size(V.Label(_gridHead, Translations.Get(s.Key), 22f, V.Gold,
                TMPro.TextAlignmentOptions.Left), 170f);
            V.Label(_gridHead, Translations.Get("search"));
            // Typing calls only FillGrid, because RebuildGrid would clear the header and recreate
            // this input field while it is being edited.
            V.Input(_gridHead, _search, v => { _search = v; FillGrid(); }, 220f);
            // The None button equips the empty prefab and is marked while the slot is empty.
            V.Mark(V.Button(_gridHead, Translations.Get("none"), () => Equip(s, "")),
                String.IsNullOrEmpty(s.Value));
            if (s.VariantHash != 0)
            {
                V.Label(_gridHead, Translations.Get("lbl_variant"), 16f, V.Muted);
                V.Button(_gridHead, "-", () => ChangeVariant(s, -1), 40f);
                V.Label(_gridHead, s.Variant.ToString(), 18f);
                V.Button(_gridHead, "+", () => ChangeVariant(s, +1), 40f);
            }
            FillGrid();
        }

        private static void FillGrid()
        {
            var s = _slot ?? NpcEditor.Slots[0];
            V.Clear(_grid);
            _hover.text = " ";
            var q = _search.Trim();
            // The trimmed query matches, ignoring case, either the prefab name or its display
            // name; an empty query keeps every option. For example, " iron " becomes "iron" and
            // keeps any prefab whose prefab or display name contains "Iron".
            foreach (var p in NpcEditor.Options(s).Where(p =>
                q.Length == 0 || p.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
              || ItemUtil.ItemName(p).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var name = ItemUtil.ItemName(p);
                bool on = String.Equals(s.Value, p, StringComparison.OrdinalIgnoreCase);
                V.ItemCell(_grid, ItemUtil.Icon(p), name, on, () => Equip(s, p),
                    hovering => _hover.text = hovering
                        ? name + "  <color=#a89878><size=14>(" + p + ")</size></color>" : " ");
            }
        }

        /// <summary>
        /// Equips through NpcEditor, then redraws the slot rows, which show icon and name, and the
        /// grid, whose marks follow the slot value.
        /// </summary>
        private static void Equip(NpcEditor.Slot s, string prefab)
        {
            NpcEditor.Equip(s, prefab);
            RebuildSlots();
            RebuildGrid();
        }

        private static void ChangeVariant(NpcEditor.Slot s, int delta)
        {
            // The variant never drops below zero: at 0, delta -1 gives Max(0, -1) = 0. No upper
            // bound is applied here.
            s.Variant = Mathf.Max(0, s.Variant + delta);
            NpcEditor.ApplyLook();
            RebuildGrid();
        }

        /// <summary>
        /// Builds a title row with a color swatch and one slider each for R, G and B, mapped to
        /// Vector3 components 0, 1 and 2 of the value read by get and written by set.
        /// </summary>
        private static void ColorRows(Transform parent, string key,
            Func<Vector3> get, Action<Vector3> set)
        {
            var title = V.Row(parent, 8f, 28f);
            V.Label(title, Translations.Get(key), 18f, V.Gold, TMPro.TextAlignmentOptions.Left);
            V.Flex(title);
            var sw = V.Rect(title, "Swatch");
            V.Size(sw, 40f, 20f);
            var img = sw.gameObject.AddComponent<UnityEngine.UI.Image>();
            var current = get();
            img.color = new Color(current.x, current.y, current.z, 1f);

            string[] axis = { "R", "G", "B" };
            for (int a = 0; a < 3; a++)
            {
                // A copy of the loop index: a C# for variable is shared by every closure, so
                // without it each slider would use index 3 after the loop.
                int i = a;
                var row = V.Row(parent, 8f, 24f);
                V.Size(V.Label(row, axis[i], 16f, V.Muted, TMPro.TextAlignmentOptions.Left), 18f);
                V.Slider(row, get()[i], v =>
                {
                    // The current color is read again on each change so the other two channels
                    // keep their latest values; the swatch and the NPC look update at once.
                    var c = get();
                    c[i] = v;
                    set(c);
                    img.color = new Color(c.x, c.y, c.z, 1f);
                    NpcEditor.ApplyLook();
                }, 260f);
            }
        }
    }
}
