/*
 * Sign character limit, sign buttons in the game's text box and in SeneaL UI's dialog: a
 * player uses a sign, which asks a fresh TextInput (its own panel, so SignButtons builds its row
 * anew) for its text; SeneaL UI's "Replace text box" decides which box opens.
 */
using System.Linq;
using BepInEx.Bootstrap;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SecondServer.Tests
{
    public class SignTests : HostTest
    {
        /// <summary>
        /// A receiver that is not a sign, used to ask a box for text outside of signs.
        /// </summary>
        private class Note : TextReceiver
        {
            public string Text = "note";
            public string GetText() => Text;
            public void SetText(string text) => Text = text;
        }

        private TextInput _box;
        private Sign _sign;

        /// <summary>
        /// The SeneaL UI plug-in from the Chainloader; its Config holds "Replace text box".
        /// </summary>
        private static BepInEx.BaseUnityPlugin SeneaLUi => Chainloader.PluginInfos["seneaL.valheim.ui"].Instance;

        // a fresh text box and a sign; SeneaL UI replaces the box when seneaL is on
        private RectTransform Box(bool seneaL, string text = "abcd")
        {
            Set("Text input", "Replace text box", seneaL, SeneaLUi.Config);
            TextInput old = TextInput.instance;
            // Closes any SeneaL dialogs still open, from the top down, and puts back the
            // TextInput.instance found before the test.
            Later(() => { while (Dialogs.Top != null) Dialogs.Top.Close(); TextInput.instance = old; });
            _box = Make<TextInput>();
            _sign = Make<Sign>();
            _sign.m_text = text;
            // Tests measure the box's panel, before and after the sign is used.
            return (RectTransform)_box.m_panel.transform;
        }

        /// <summary>
        /// Uses the sign with a null user.
        /// </summary>
        private void Use() => _sign.Interact(null, false, false);
        /// <summary>
        /// The row is found by name; null means it was never built.
        /// </summary>
        private static GameObject Row(Transform panel) => panel.Find("SignButtons_Row")?.gameObject;
        private static RectTransform SeneaLPanel => (RectTransform)SeneaLUi.transform.Find("SeneaL dialog");

        [Fact]
        public void LimitWidensOnlyASignsBox()
        {
            Box(false);
            // 200 is kept, 30 rises to 50 and 0 (TMP's "no limit") stays 0, so the setting only
            // widens the box.
            foreach (var (limit, want) in new[] { (200, 200), (30, 50), (0, 0) })
            {
                Set("Signs", "Character limit", limit);
                Use();
                Assert.Equal(want, _box.m_inputField.characterLimit);
            }
            // A request that is not for a sign keeps its own limit of 50.
            _box.RequestText(new Note(), "topic", 50);
            Assert.Equal(50, _box.m_inputField.characterLimit);
        }

        [Fact]
        public void GameBoxGetsTheRowAndGrowsDownOnce()
        {
            RectTransform panel = Box(false);
            Transform cancel = panel.Find("Cancel");
            // The top edge in parent space and the height, both taken before the first use.
            float top = panel.localPosition.y + panel.rect.yMax, h = panel.rect.height;
            Vector3 at = cancel.position;
            Use();
            // The sign is used twice so the test can show the panel grows only once.
            Use();
            GameObject row = Row(panel);
            Assert.True(row.activeSelf);
            // Seven buttons: "Size", five without a label and the skull last.
            Assert.Equal(new[] { "Size", "", "", "", "", "", "☠" },
                row.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMP_Text>().text));
            // Five Images in the row are not raycast targets.
            Assert.Equal(5, row.GetComponentsInChildren<Image>().Count(i => !i.raycastTarget));
            // Includes inactive children, so the row has no UIGamePad at all.
            Assert.Empty(row.GetComponentsInChildren<UIGamePad>(true));
            // The panel gains 50 in height with its top kept, so it grows downward; Cancel keeps
            // its world position.
            Assert.Equal(h + 50, panel.rect.height);
            Assert.Equal(top, panel.localPosition.y + panel.rect.yMax);
            Assert.Equal(at, cancel.position);
            // Row and Cancel centres lie at least 40 apart, with the row below.
            Assert.True(row.transform.localPosition.y + 20 <= cancel.localPosition.y - 20);
        }

        [Fact]
        public void SizeGoesAtTheCaretAndAColourAfterItWithoutCancelling()
        {
            Box(false);
            Use();
            TMP_InputField f = _box.m_inputField;
            // Caret between "ab" and "cd".
            f.stringPosition = 2;
            Host.Frames(1);
            Button[] b = Row(_box.m_panel.transform).GetComponentsInChildren<Button>();
            b[0].onClick.Invoke();
            Host.Frames(1);
            // "<size=5>" is 8 characters long, so the caret moves from 2 to 10.
            Assert.Equal(10, f.stringPosition);
            // The colour tag goes in at the new caret, after the size tag; the panel stays open
            // and the sign keeps its text.
            b[2].onClick.Invoke();
            Assert.Equal("ab<size=5><#f00>cd", f.text);
            Assert.True(_box.m_panel.activeSelf);
            Assert.Equal("abcd", _sign.m_text);
        }

        [Fact]
        public void SkullWritesClearedTextPastTheLimitAndCloses()
        {
            // 60 characters against a limit of 30: the cleared text is written in full.
            string cleared = new string('x', 60);
            Set("Signs", "Character limit", 30);
            Set("Signs", "Cleared text", cleared);
            Box(false);
            Use();
            // Button 6 is the skull.
            Row(_box.m_panel.transform).GetComponentsInChildren<Button>()[6].onClick.Invoke();
            Assert.Equal(cleared, _sign.m_text);
            Assert.False(_box.m_panel.activeSelf);
        }

        [Fact]
        public void OtherBoxHidesTheRowShrinksAndRestoresTheField()
        {
            RectTransform panel = Box(false);
            TMP_InputField f = _box.m_inputField;
            TMP_Text label = f.textComponent;
            Vector2 pos = panel.anchoredPosition, cancel = ((RectTransform)panel.Find("Cancel")).anchoredPosition;
            float h = panel.rect.height, size = label.fontSize;
            Use();
            // While a sign is edited, rich text and auto-sizing are off and the font size is 40.
            Assert.False(f.richText || label.enableAutoSizing);
            Assert.Equal(40, label.fontSize);
            // A request that is not for a sign hides the row and puts back the panel's size, the
            // positions and the field's settings.
            _box.RequestText(new Note(), "topic", 50);
            Assert.False(Row(panel).activeSelf);
            Assert.Equal((h, pos, cancel), (panel.rect.height, panel.anchoredPosition, ((RectTransform)panel.Find("Cancel")).anchoredPosition));
            Assert.True(f.richText && label.enableAutoSizing);
            Assert.Equal(size, label.fontSize);
        }

        [Fact]
        public void TextButtonsOffAddsNothing()
        {
            // With the buttons off there is no row, no growth, and rich text stays on.
            Set("Signs", "Text buttons", false);
            RectTransform panel = Box(false);
            float h = panel.rect.height;
            Use();
            Assert.Null(Row(panel));
            Assert.Equal(h, panel.rect.height);
            Assert.True(_box.m_inputField.richText);
        }

        [Fact]
        public void SeneaLSignDialogGetsTheGoldRowUntilClosed()
        {
            // SeneaL UI replaces the box, so the game's panel stays hidden and SeneaL's dialog
            // opens, here with empty sign text.
            Box(true, "");
            Use();
            // One frame before the dialog is inspected.
            Host.Frames(1);
            Assert.False(_box.m_panel.activeSelf);
            RectTransform panel = SeneaLPanel;
            GameObject row = Row(panel);
            Assert.True(row.activeSelf);
            // With the row, the dialog measures 464 by 254; without it, 400 by 200 (see 390).
            Assert.Equal(new Vector2(464, 254), panel.sizeDelta);
            Assert.Equal(70, ((RectTransform)panel.Find("ok")).anchoredPosition.y);
            Button[] b = row.GetComponentsInChildren<Button>();
            Assert.Equal(7, b.Length);
            b[0].onClick.Invoke();
            // The size tag goes into the dialog's own field, which starts empty.
            Assert.Equal("<size=5>", panel.GetComponentInChildren<TMP_InputField>().text);
            b[6].onClick.Invoke();
            // The skull writes the "Cleared text" setting to the sign and closes the dialog.
            Assert.Equal(Host.Entry("Signs", "Cleared text").BoxedValue, _sign.m_text);
            Assert.Null(Dialogs.Top);
            // The row is hidden only on a later frame.
            Host.Frames(1);
            Assert.False(row.activeSelf);
        }

        [Fact]
        public void OtherSeneaLDialogHidesTheRow()
        {
            Box(true);
            Use();
            Host.Frames(1);
            GameObject row = Row(SeneaLPanel);
            Assert.True(row.activeSelf);
            // A request that is not for a sign hides the row and brings the dialog back to 400 by
            // 200.
            _box.RequestText(new Note(), "topic", 50);
            Host.Frames(1);
            Assert.False(row.activeSelf);
            Assert.Equal(new Vector2(400, 200), SeneaLPanel.sizeDelta);
        }
    }
}
