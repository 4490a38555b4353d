/*
 * Adds a row of tag-inserting buttons to the sign text box in two hosts: the game's own TextInput
 * panel and, when it is loaded, a dialog from another UI that is reached only through reflection.
 * RequestTextPatch runs whenever a text box opens. For a sign shown in the game's panel, it builds
 * the row once by cloning the Cancel button and grows the panel for it. Otherwise it remembers the
 * other UI's top dialog, and PopupApplyPatch adds gold buttons when that dialog applies. Both rows
 * share _field, _caret and _pending: CaretPatch records the caret each frame, Insert writes a tag
 * there, and the next Update moves the caret behind it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SecondServer
{
    // A row of buttons on the sign text box: Size (<size=Size>), five colours
    // and a skull that writes Cleared text. The vanilla text box gets copies of
    // its own Cancel button; SeneaL UI's text box gets its own gold buttons.
    // A colour button carries a small swatch image that takes no clicks.
    internal static class SignButtons
    {
        /// <summary>
        /// Bind must run before any patch reads these entries; Size is kept between 1 and 500 by
        /// its range.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Size;
        internal static ConfigEntry<string> Cleared;
        static ManualLogSource _log;
        /// <summary>
        /// Tag and swatch colour for each colour button, in button order; both row builders and
        /// RowWidth take the button count from here.
        /// </summary>
        static readonly (string tag, Color color)[] Colors = {
            ("<#fff>", Color.white), ("<#f00>", Color.red), ("<#ff0>", Color.yellow),
            ("<#00f>", Color.blue), ("<#0f0>", Color.green) };
        const string RowName = "SignButtons_Row";
        const float RowH = 40f;
        const float Gap = 8f;
        /// <summary>
        /// Widths in UI units; with Gap they fix the row width at 84 + 44*5 + 56 + 8*6 = 408.
        /// </summary>
        const float SizeW = 84f, SwatchW = 44f, SkullW = 56f;

        /// <summary>
        /// Every Prepare in this file and in SignLimit reads this, so none of the patches is
        /// applied while the plugin with that GUID is loaded.
        /// </summary>
        internal static bool Active => !Chainloader.PluginInfos.ContainsKey("prilelin.2ndLocalRules");

        internal static void Bind(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            Enabled = cfg.Bind("Signs", "Text buttons", true, "A row of buttons under the sign text box: Size, five colours (insert a tag where the cursor is) and a skull that writes 'Cleared text' on the sign.");
            Size = cfg.Bind("Signs", "Size", 5, new ConfigDescription("The size the Size button inserts (a size tag with this number).", new AcceptableValueRange<int>(1, 500)));
            Cleared = cfg.Bind("Signs", "Cleared text", "<#fff><size=50><voffset=75>☠\uFE0F", "What the skull button writes on the sign, e.g. to mark a cleared dungeon entrance.");
        }

        /// <summary>
        /// Puts the tag at the remembered caret, or at the end when _caret is -1 or past the text.
        /// Example: text "abc", _caret 1 and a six-character tag give the tag between "a" and "bc",
        /// and _pending becomes 7. CaretPatch then moves the caret there once the field is focused
        /// again. Does nothing while no sign field is tracked.
        /// </summary>
        static void Insert(string tag)
        {
            var field = _field;
            if (field == null) return;
            var text = field.text ?? "";
            var i = _caret >= 0 && _caret <= text.Length ? _caret : text.Length;
            field.text = text.Insert(i, tag);
            _pending = i + tag.Length;
            _caret = _pending;
            // CaretPatch only acts on a focused field, so focus is given back here.
            field.ActivateInputField();
        }

        /// <summary>
        /// Writes the Cleared text and submits it at once. It uses the remembered dialog's Submit
        /// while that dialog is open, and the game's TextInput otherwise.
        /// </summary>
        static void Skull()
        {
            if (_seneaLDialog != null && IsOpen(_seneaLDialog)) Submit?.Invoke(_seneaLDialog, new object[] { Cleared.Value });
            else
            {
                var input = TextInput.instance;
                if (input == null) return;
                // In TMP_InputField a limit of 0 means no limit, so a long Cleared value isn't cut
                // off.
                input.m_inputField.characterLimit = 0;
                input.m_inputField.text = Cleared.Value;
                input.OnEnter();
            }
        }

        /// <summary>
        /// Adds a centred square of the colour, size units on each side, as a child of the button;
        /// with raycastTarget off, clicks reach the button underneath.
        /// </summary>
        static void AddSwatch(RectTransform button, Color color, float size)
        {
            var go = new GameObject("swatch", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(button, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        // ---- Valheim's own text box -------------------------------------

        static readonly List<RectTransform> _vanillaButtons = new List<RectTransform>();
        /// <summary>
        /// Set to 0.3 s past any held mouse button. Until then CaretPatch records no caret, so
        /// Insert uses the position from before the click on a row button.
        /// </summary>
        static float _mouseUntil;
        /// <summary>
        /// Panel children with a fixed vertical anchor and their anchoredPosition before growing,
        /// put back when the panel shrinks.
        /// </summary>
        static readonly List<(RectTransform rt, Vector2 pos)> _kept = new List<(RectTransform, Vector2)>();
        static GameObject _vanillaRow;
        static RectTransform _vanillaPanel;
        /// <summary>
        /// Height of the vanilla row's buttons: the Cancel button's height, capped at RowH.
        /// </summary>
        static float _vanillaH;
        const float VanillaRowGap = 10f;
        /// <summary>
        /// True while the panel is enlarged; it stops the panel from growing twice, or shrinking
        /// when it was never grown.
        /// </summary>
        static bool _vanillaGrown;
        /// <summary>
        /// Panel position and height from before growing, restored by VanillaLayout(false).
        /// </summary>
        static Vector2 _panelPos;
        static float _panelH;

        /// <summary>
        /// Passed by ref through AddButton. It holds the template button, the row parent and x, the
        /// left edge for the next button.
        /// </summary>
        struct RowBuilder
        {
            public Button cancel;
            public GameObject row;
            public float x;
        }

        /// <summary>
        /// Clones the Cancel button into the row so the copy has the game's look, strips its
        /// gamepad hints and old handlers, relabels it, places its left edge at state.x centred
        /// vertically, then advances x by width plus Gap.
        /// </summary>
        static void AddButton(string label, float w, Color? swatch, UnityAction click, ref RowBuilder state)
        {
            var go = UnityEngine.Object.Instantiate(state.cancel.gameObject, state.row.transform, false);
            go.name = "SignButton";
            foreach (var gp in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gp.m_hint) UnityEngine.Object.Destroy(gp.m_hint);
                UnityEngine.Object.Destroy(gp);
            }
            var b = go.GetComponent<Button>();
            // A fresh event drops the cloned Cancel listener, which would otherwise also close the
            // box.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(click);
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(w, _vanillaH);
            // Example: x -204, w 84 and pivot 0.5 give localPosition.x -162, so the left edge
            // lands on -204.
            rt.localPosition = new Vector3(state.x + w * rt.pivot.x, _vanillaH * (rt.pivot.y - 0.5f), 0);
            if (swatch.HasValue) AddSwatch(rt, swatch.Value, _vanillaH * .5f);
            state.x += w + Gap;
        }

        /// <summary>
        /// 84 + 220 + 56 + 48 = 408; starting at -204 centres the row on the panel.
        /// </summary>
        static float RowWidth => SizeW + SwatchW * Colors.Length + SkullW + Gap * (Colors.Length + 1);

        // Grow the panel for the row instead of covering a button: the row sits in
        // a band below the old buttons.
        static void VanillaLayout(bool on)
        {
            // The first call with on stores the panel's height and position, enlarges it by setH
            // and moves it so its top stays put, then puts kept children back in place; off undoes
            // this. Every on call then places the row in the band below the lowest original
            // button.
            var panel = _vanillaPanel;
            if (panel == null || _vanillaRow == null) return;
            float setH = _vanillaH + VanillaRowGap;
            if (on && !_vanillaGrown)
            {
                // Children with a fixed vertical anchor keep their place on screen.
                _panelH = panel.rect.height;
                _panelPos = panel.anchoredPosition;
                _kept.Clear();
                var worldPos = new List<Vector3>();
                foreach (RectTransform c in panel)
                {
                    if (c.gameObject == _vanillaRow || !Mathf.Approximately(c.anchorMin.y, c.anchorMax.y)) continue;
                    _kept.Add((c, c.anchoredPosition));
                    worldPos.Add(c.position);
                }
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _panelH + setH);
                // Example: pivot y 0.5 and setH 50 move the panel down 25, so its top edge stays
                // where it was and all the growth goes downward.
                panel.anchoredPosition = _panelPos - new Vector2(0, (1 - panel.pivot.y) * setH);
                // Resizing shifts anchored children; setting their old world positions undoes that
                // shift.
                for (var i = 0; i < _kept.Count; i++) _kept[i].rt.position = worldPos[i];
                _vanillaGrown = true;
            }
            else if (!on && _vanillaGrown)
            {
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _panelH);
                panel.anchoredPosition = _panelPos;
                // Children destroyed in the meantime are skipped.
                foreach (var (rt, pos) in _kept) if (rt != null) rt.anchoredPosition = pos;
                _kept.Clear();
                _vanillaGrown = false;
            }
            if (!on) return;
            var r = panel.rect;
            float lowest = float.MaxValue;
            foreach (var b in _vanillaButtons) if (b != null) lowest = Mathf.Min(lowest, b.localPosition.y - b.rect.height * b.pivot.y);
            // margin is the gap between the new band's top and the lowest button's bottom, at
            // least 4, or 16 when no button was recorded. Example: yMin -100, setH 50 and lowest
            // -40 give margin 10, so a 40-high row is centred at -70.
            float margin = lowest == float.MaxValue ? 16f : Mathf.Max(4f, lowest - (r.yMin + setH));
            _vanillaRow.transform.localPosition = new Vector3(r.center.x, r.yMin + margin + _vanillaH * .5f, 0f);
        }

        /// <summary>
        /// The label's auto size and font size and the field's rich text as first seen for a sign,
        /// restored when a non-sign box opens. _fieldSaved keeps a later sign from saving the
        /// already changed values.
        /// </summary>
        static float _fieldFontSize;
        static bool _fieldAutoSize, _fieldRich;
        static bool _fieldSaved;

        // Rich text off for signs: the tags show as literal text. Auto size off,
        // with a fixed size fitted to the box.
        static void VanillaField(TMP_InputField field, bool sign)
        {
            // Does nothing when the field has no text component.
            var label = field != null ? field.textComponent : null;
            if (label == null) return;
            if (sign)
            {
                if (!_fieldSaved)
                {
                    _fieldAutoSize = label.enableAutoSizing;
                    _fieldFontSize = label.fontSize;
                    _fieldRich = field.richText;
                    _fieldSaved = true;
                }
                field.richText = false;
                if (label.enableAutoSizing)
                {
                    var h = ((RectTransform)field.transform).rect.height;
                    label.enableAutoSizing = false;
                    // fontSizeMax clamped between 12 and 60% of the box height, with 12 as the
                    // floor. Example: height 50 and max 40 give 30.
                    label.fontSize = Mathf.Clamp(label.fontSizeMax, 12, Mathf.Max(12, h * .6f));
                }
                field.ForceLabelUpdate();
            }
            else if (_fieldSaved)
            {
                field.richText = _fieldRich;
                label.enableAutoSizing = _fieldAutoSize;
                label.fontSize = _fieldFontSize;
                _fieldSaved = false;
                field.ForceLabelUpdate();
            }
        }

        /// <summary>
        /// Takes the first active button whose persistent onClick calls include OnCancel. If there
        /// is none, it logs every button's details and returns null, and RequestTextPatch tries
        /// again next time. Otherwise it resets the layout state, records the panel's active direct
        /// child buttons for VanillaLayout, and builds the row centred on x 0.
        /// </summary>
        static GameObject CreateVanillaRow(TextInput input)
        {
            var state = default(RowBuilder);
            var report = new StringBuilder("Sign buttons: vanilla text box buttons:");
            foreach (var b in input.m_panel.GetComponentsInChildren<Button>(true))
            {
                var calls = "";
                for (var k = 0; k < b.onClick.GetPersistentEventCount(); k++) calls += b.onClick.GetPersistentMethodName(k) + " ";
                var rt = (RectTransform)b.transform;
                report.Append($"\n  {b.name} active={b.gameObject.activeInHierarchy} onClick=[{calls.Trim()}] pos={rt.localPosition} size={rt.rect.size} parent={b.transform.parent.name}");
                if (state.cancel == null && b.gameObject.activeInHierarchy && calls.Contains("OnCancel")) state.cancel = b;
            }
            if (state.cancel == null) { _log.LogInfo(report.ToString()); _log.LogWarning("Sign buttons: the text box's Cancel button wasn't found, no buttons added"); return null; }
            _vanillaPanel = (RectTransform)state.cancel.transform.parent;
            _vanillaGrown = false;
            _kept.Clear();
            _fieldSaved = false;
            _vanillaButtons.Clear();
            foreach (var b in _vanillaPanel.GetComponentsInChildren<Button>(true))
                if (b.transform.parent == _vanillaPanel && b.gameObject.activeSelf) _vanillaButtons.Add((RectTransform)b.transform);
            _vanillaH = Mathf.Min(((RectTransform)state.cancel.transform).rect.height, RowH);
            state.row = new GameObject(RowName, typeof(RectTransform));
            state.row.transform.SetParent(_vanillaPanel, false);
            state.x = -RowWidth * .5f;
            AddButton("Size", SizeW, null, () => Insert($"<size={Size.Value}>"), ref state);
            foreach (var (tag, color) in Colors)
                AddButton("", SwatchW, color, () => Insert(tag), ref state);
            AddButton("☠", SkullW, null, Skull, ref state);
            return state.row;
        }

        // ---- SeneaL UI's dialog -----------------------------------------
        // Grows by the row, which is added to its panel.

        static object _seneaLDialog;
        /// <summary>
        /// Built on the first Layout and reused after that.
        /// </summary>
        static GameObject _seneaLRow;

        /// <summary>
        /// Each type is null unless the plugin with that GUID is loaded, and every member looked up
        /// from a null type is null too; SeneaLReady checks that all of them were found.
        /// </summary>
        static readonly Type ApiDialogs = SeneaLType("seneaL.valheim.api", "SeneaL.API.Dialogs");
        static readonly Type ApiDialog = SeneaLType("seneaL.valheim.api", "SeneaL.API.Dialog");
        static readonly Type ApiInputDialog = SeneaLType("seneaL.valheim.api", "SeneaL.API.InputDialog");
        static readonly PropertyInfo DialogsTop = ApiDialogs == null ? null : AccessTools.Property(ApiDialogs, "Top");
        static readonly PropertyInfo DialogIsOpen = ApiDialog == null ? null : AccessTools.Property(ApiDialog, "IsOpen");
        static readonly MethodInfo Submit = ApiInputDialog == null ? null : AccessTools.Method(ApiInputDialog, "Submit");
        static readonly Type PopupView = SeneaLType(SeneaL.Guid, "SeneaLUI.Hud.PopupView");
        static readonly Type UiDialog = SeneaLType(SeneaL.Guid, "SeneaLUI.Components.Dialog");
        static readonly Type GoldButton = SeneaLType(SeneaL.Guid, "SeneaLUI.Components.GoldButton");
        static readonly Type SearchBox = SeneaLType(SeneaL.Guid, "SeneaLUI.Components.SearchBox");
        static readonly Type TextStyles = SeneaLType(SeneaL.Guid, "SeneaLUI.Theme.TextStyles");
        static readonly FieldInfo Ask = Field(PopupView, "_ask");
        static readonly FieldInfo Ok = Field(PopupView, "_ok");
        static readonly FieldInfo Mid = Field(PopupView, "_mid");
        static readonly FieldInfo Input = Field(PopupView, "_input");
        static readonly FieldInfo Panel = Field(UiDialog, "Panel");
        static readonly FieldInfo Close = Field(UiDialog, "Close");
        static readonly MethodInfo SetSize = UiDialog == null ? null : AccessTools.Method(UiDialog, "SetSize", new[] { typeof(float), typeof(float) });
        static readonly FieldInfo ButtonRoot = Field(GoldButton, "Root");
        static readonly FieldInfo SearchInput = Field(SearchBox, "_input");
        static readonly MethodInfo SetLabel = GoldButton == null ? null : AccessTools.Method(GoldButton, "SetLabel");
        static Type SeneaLType(string guid, string name)
            => Chainloader.PluginInfos.ContainsKey(guid) ? AccessTools.TypeByName(name) : null;

        static FieldInfo Field(Type t, string name) => t == null ? null : AccessTools.Field(t, name);
        static bool SeneaLReady => DialogsTop != null && DialogIsOpen != null && Submit != null
            && PopupView != null && Ask != null && Ok != null && Mid != null && Input != null && Panel != null
            && Close != null && SetSize != null && ButtonRoot != null && SearchInput != null && SetLabel != null;

        /// <summary>
        /// False for a null dialog or when the IsOpen property is missing.
        /// </summary>
        static bool IsOpen(object dialog) => dialog != null && DialogIsOpen != null && (bool)DialogIsOpen.GetValue(dialog);

        /// <summary>
        /// Adds the row to the dialog's panel and grows the panel by RowH + 14, making it at least
        /// as wide as the row plus one skull width. It moves the dialog's active buttons up by the
        /// same amount and places the row. Example: a 300 by 200 panel becomes 464 by 254, with the
        /// row at x 28 and y -186, so the row's bottom is 28 above the panel's bottom.
        /// </summary>
        static void Layout(object view)
        {
            var ask = Ask.GetValue(view);
            var panel = (RectTransform)Panel.GetValue(ask);
            if (_seneaLRow == null) _seneaLRow = CreateSeneaLRow(panel);
            _seneaLRow.SetActive(true);

            float pw = Mathf.Max(panel.sizeDelta.x, RowWidth + SkullW);
            float ph = panel.sizeDelta.y + RowH + 14;
            SetSize.Invoke(ask, new object[] { pw, ph });
            // The dialog's own buttons move up by the height the panel grew.
            var moved = new object[] { Ok.GetValue(view), Mid.GetValue(view), Close.GetValue(ask) };
            foreach (var btn in moved)
            {
                var rt = btn == null ? null : (RectTransform)ButtonRoot.GetValue(btn);
                if (rt != null && rt.gameObject.activeSelf) rt.anchoredPosition += new Vector2(0, RowH + 14);
            }
            ((RectTransform)_seneaLRow.transform).anchoredPosition = new Vector2((pw - RowWidth) * .5f, -(ph - 28 - RowH));

            // From now on the buttons write into the dialog's input, with no remembered caret yet.
            _field = SearchInput.GetValue(Input.GetValue(view)) as TMP_InputField;
            _caret = -1;
            _pending = -1;
        }

        /// <summary>
        /// Lays the gold buttons out left to right from x 0 in a host anchored at the panel's
        /// top-left; Layout then moves the host into place.
        /// </summary>
        static GameObject CreateSeneaLRow(RectTransform panel)
        {
            var host = new GameObject(RowName, typeof(RectTransform));
            var rt = (RectTransform)host.transform;
            rt.SetParent(panel, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); // top-left, the panel grows down
            rt.sizeDelta = new Vector2(RowWidth, RowH);

            // The dark button text style is read from a static field, or else from a static
            // property; it is null when neither exists.
            object darkText = TextStyles == null ? null
                : AccessTools.Field(TextStyles, "BtnDarkText")?.GetValue(null) ?? AccessTools.Property(TextStyles, "BtnDarkText")?.GetValue(null);

            float x = 0;
            void Add(string name, string label, float width, Color? swatch, Action click)
            {
                // Activator picks the GoldButton constructor that matches these argument types at
                // run time. A mismatch throws, and PopupApplyPatch logs the error around Layout.
                var btn = Activator.CreateInstance(GoldButton, new object[] { rt, name, width, click, 40, true, darkText });
                var root = (RectTransform)ButtonRoot.GetValue(btn);
                root.anchoredPosition = new Vector2(x, 0);
                SetLabel.Invoke(btn, new object[] { label });
                if (swatch.HasValue) AddSwatch(root, swatch.Value, 20);
                x += width + Gap;
            }
            Add("size", "Size", SizeW, null, () => Insert($"<size={Size.Value}>"));
            for (var c = 0; c < Colors.Length; c++)
            {
                var tag = Colors[c].tag;
                Add("c" + c, "", SwatchW, Colors[c].color, () => Insert(tag));
            }
            Add("skull", "☠", SkullW, null, Skull);
            return host;
        }

        /// <summary>
        /// The field the buttons write into: the game's input field or the dialog's search box
        /// input. It is null while no sign box is open, which makes Insert do nothing.
        /// </summary>
        static TMP_InputField _field;
        static int _caret = -1;    // where the remembered clicks put the cursor
        static int _pending = -1;  // after an insert, the caret goes there instead, once

        // Postfix: after an insert the caret is moved behind the tag once; otherwise,
        // when no mouse button was held just now, the caret is remembered.
        [HarmonyPatch(typeof(TextInput), "Update")]
        static class CaretPatch
        {
            static bool Prepare() => Active;
            static void Postfix()
            {
                // Any held mouse button pushes _mouseUntil 0.3 s ahead; it is checked below before
                // the caret is recorded.
                if (UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetMouseButton(1)) _mouseUntil = Time.unscaledTime + 0.3f;
                var field = _field;
                if (field == null || !field.isFocused) return;
                if (_pending >= 0)
                {
                    // Clamped because the text may be shorter than _pending by now; setting the
                    // anchor equal to the position leaves nothing selected.
                    var p = Mathf.Min(_pending, field.text.Length);
                    field.stringPosition = p;
                    field.selectionStringAnchorPosition = p;
                    _pending = -1;
                }
                else if (Time.unscaledTime >= _mouseUntil) _caret = field.stringPosition;
            }
        }

        // Postfix: when a sign's text box opens, the vanilla box gets its row and
        // grows for it; with SeneaL UI (vanilla panel not shown) its top dialog is
        // remembered for PopupApplyPatch.
        [HarmonyPatch(typeof(TextInput), "RequestText")]
        static class RequestTextPatch
        {
            static bool Prepare() => Active;
            static void Postfix(TextInput __instance, TextReceiver sign)
            {
                bool forSign = Enabled.Value && sign is Sign;
                // When the other UI takes over the text box, the game's panel stays inactive after
                // RequestText; that is the only test used.
                bool seneaL = !__instance.m_panel.activeSelf;
                _seneaLDialog = forSign && seneaL && DialogsTop != null ? DialogsTop.GetValue(null) : null;
                _caret = -1; _pending = -1;
                // For the other UI, _field stays null here and Layout sets it.
                _field = forSign && !seneaL ? __instance.m_inputField : null;
                bool valheim = forSign && !seneaL;
                if (valheim && _vanillaRow == null) _vanillaRow = CreateVanillaRow(__instance);
                // Runs for every text box, so a non-sign box hides the row and shrinks the panel
                // back.
                if (_vanillaRow != null) { _vanillaRow.SetActive(valheim); VanillaLayout(valheim); }
                // Also runs for every box, so the field settings changed for a sign are restored
                // afterwards.
                VanillaField(__instance.m_inputField, valheim);
            }
        }

        // Postfix: the row is shown and laid out only in the remembered sign dialog
        // while it is open; any other dialog hides it.
        [HarmonyPatch]
        static class PopupApplyPatch
        {
            static bool Prepare()
            {
                // Skips the patch without the dialog UI, and logs when that UI is loaded but a
                // member is missing.
                if (!Active || PopupView == null) return false;
                if (!SeneaLReady || TargetMethod() == null) _log.LogWarning("Sign buttons: SeneaL UI changed; its sign text box gets no buttons");
                return SeneaLReady && TargetMethod() != null;
            }
            static MethodBase TargetMethod() => AccessTools.Method(PopupView, "Apply");
            static void Postfix(object __instance, object d)
            {
                // Only the dialog remembered by RequestTextPatch shows the row, and only while it
                // is open.
                bool on = d != null && d == _seneaLDialog && IsOpen(d);
                if (_seneaLRow != null) _seneaLRow.SetActive(on);
                if (!on)
                {
                    // Once the sign dialog is closed, both references are dropped so later dialogs
                    // never write into its field.
                    if (_seneaLDialog != null && !IsOpen(_seneaLDialog)) { _seneaLDialog = null; _field = null; }
                    return;
                }
                // Layout errors are logged and not rethrown, so the dialog's own Apply is
                // unaffected.
                try { Layout(__instance); }
                catch (Exception e) { _log.LogWarning("Sign buttons: SeneaL text box layout failed (" + e.Message + ")"); }
            }
        }
    }
}
