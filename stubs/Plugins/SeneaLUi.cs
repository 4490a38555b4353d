/*
 * Stands in for SeneaL UI, an outside plug-in that can't be had here: its plug-in class (its own
 * settings, its own Harmony patches, its views run by the frames), its text box (a SeneaL API input
 * dialog in place of the game's panel, shown by PopupView from its own dialog, gold buttons and
 * search box), its build panel text (BuildInfoView), its mods view's open state and its container
 * view's Take All button. The inventory part is in SeneaLInventory.cs.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaL.API;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using SeneaLUI.Patches;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.0.0")]
    [BepInDependency("seneaL.valheim.api")]
    public class UiPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ReplaceTextBox, SmartGrabOnOpen;
        public static Button TakeAllButton;

        private void Awake()
        {
            ReplaceTextBox = Config.Bind("Text input", "Replace text box", true, "Text boxes (e.g. a sign's) open as a SeneaL dialog instead of the game's panel.");
            SmartGrabOnOpen = Config.Bind("Graves", "Smart grab on open", true, "Opening your own grave puts its items back into your bag at once.");
            // only this plug-in's patch classes: others share the assembly
            var harmony = new Harmony("seneaL.valheim.ui");
            harmony.CreateClassProcessor(typeof(TextPatches)).Patch();
            harmony.CreateClassProcessor(typeof(DeathPatches)).Patch();
            gameObject.AddComponent<PopupView>();
            gameObject.AddComponent<BuildInfoView>();
            // the container view's Take All: the open container into the local player's bag
            TakeAllButton = new GameObject("take all", typeof(Button)).GetComponent<Button>();
            TakeAllButton.onClick.AddListener(() => Transfer.TakeAll(Player.m_localPlayer.GetInventory(), Slots.Current.GetInventory(), null));
        }
    }
}

namespace SeneaLUI.Patches
{
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
    public static class TextPatches
    {
        // last, so that other prefixes (e.g. a wider limit) have had their say
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(TextInput __instance, TextReceiver sign, int charLimit)
        {
            if (!UiPlugin.ReplaceTextBox.Value) return true;
            __instance.m_panel.SetActive(false);
            new InputDialog(sign, charLimit).Show();
            return false;
        }
    }
}

namespace SeneaLUI.Hud
{
    using ApiDialog = SeneaL.API.Dialog;

    // shows the top open dialog whenever it changes
    public class PopupView : MonoBehaviour
    {
        private Components.Dialog _ask;
        private GoldButton _ok, _mid;
        private SearchBox _input;
        private ApiDialog _shown;

        private void Awake()
        {
            _ask = new Components.Dialog(transform, () => _shown?.Close());
            _ok = Gold("ok", "OK", () => (_shown as InputDialog)?.Submit(_input._input.text));
            _mid = Gold("mid", "Clear", () => _input._input.text = "");
            _input = new SearchBox(_ask.Panel);
            _ask.Panel.gameObject.SetActive(false);
        }

        private GoldButton Gold(string name, string label, Action click)
        {
            var b = new GoldButton(_ask.Panel, name, 100, click, 40, true, TextStyles.BtnDarkText);
            b.SetLabel(label);
            return b;
        }

        private void Update()
        {
            if (Dialogs.Top != _shown) Apply(Dialogs.Top);
        }

        // laid out from scratch each time, at the dialog's own size, buttons along the bottom
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(ApiDialog d)
        {
            _shown = d != null && d.IsOpen ? d : null;
            _ask.Panel.gameObject.SetActive(_shown != null);
            if (_shown == null) return;
            _ask.SetSize(d.Size.x, d.Size.y);
            Place(_ok.Root, -110);
            Place(_mid.Root, 0);
            Place(_ask.Close.Root, 110);
            var input = d as InputDialog;
            _input._input.gameObject.SetActive(input != null);
            if (input == null) return;
            ((RectTransform)_input._input.transform).sizeDelta = new Vector2(d.Size.x - 40, 60);
            _input._input.characterLimit = input.Limit;
            _input._input.text = input.Text;
            _input._input.ActivateInputField();
        }

        private static void Place(RectTransform rt, float x)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, 0);
            rt.anchoredPosition = new Vector2(x, 16);
        }
    }

    // the build panel: the requirements of the hovered (else the selected) piece
    public class BuildInfoView : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<global::Hud, Piece> Hovered =
            AccessTools.FieldRefAccess<global::Hud, Piece>("m_hoveredPiece");
        public static string Text = "";

        private void Update() => Tick(Player.m_localPlayer);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(Player player)
        {
            Piece piece = null;
            if (player != null && player.InPlaceMode())
            {
                if (global::Hud.instance != null) piece = Hovered(global::Hud.instance);
                if (piece == null) piece = player.GetSelectedPiece();
            }
            Text = piece == null ? "" : string.Join(", ",
                piece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + " x" + r.m_amount));
        }
    }

    public static class ModsView
    {
        public static bool IsOpen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetOpen(bool on) => IsOpen = on;
    }
}

namespace SeneaLUI.Components
{
    public class Dialog
    {
        public RectTransform Panel;
        public GoldButton Close;

        public Dialog(Transform parent, Action close)
        {
            Panel = (RectTransform)new GameObject("SeneaL dialog", typeof(RectTransform), typeof(Image)).transform;
            Panel.SetParent(parent, false);
            Panel.anchorMin = Panel.anchorMax = Panel.pivot = new Vector2(.5f, 1); // grows down
            Close = new GoldButton(Panel, "close", 100, close, 40, false, TextStyles.BtnDarkText);
            Close.SetLabel("Cancel");
        }

        public void SetSize(float w, float h) => Panel.sizeDelta = new Vector2(w, h);
    }

    public class GoldButton
    {
        public readonly RectTransform Root;
        private readonly TMP_Text _label;

        public GoldButton(RectTransform parent, string name, float width, Action click, int height, bool gold, TextStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            Root = (RectTransform)go.transform;
            Root.SetParent(parent, false);
            Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0, 1);
            Root.sizeDelta = new Vector2(width, height);
            go.GetComponent<Image>().color = gold ? new Color(.85f, .65f, .2f) : new Color(.3f, .3f, .3f);
            go.GetComponent<Button>().onClick.AddListener(click.Invoke);
            var label = new GameObject("label", typeof(RectTransform));
            label.transform.SetParent(Root, false);
            _label = label.AddComponent<TextMeshProUGUI>();
            _label.color = style.Color;
            _label.fontSize = style.Size;
        }

        public void SetLabel(string text) => _label.text = text;
    }

    public class SearchBox
    {
        public readonly TMP_InputField _input;

        public SearchBox(RectTransform parent)
        {
            var go = new GameObject("search", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, 1);
            rt.anchoredPosition = new Vector2(0, -30);
            _input = go.AddComponent<TMP_InputField>();
        }
    }
}

namespace SeneaLUI.Theme
{
    public class TextStyle
    {
        public Color Color;
        public float Size;
    }

    public static class TextStyles
    {
        public static readonly TextStyle BtnDarkText = new TextStyle { Color = new Color(.15f, .1f, .05f), Size = 18 };
    }
}
