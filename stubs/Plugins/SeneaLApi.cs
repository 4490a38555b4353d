/*
 * Stands in for SeneaL API, an outside plug-in that can't be had here: its plug-in class and its
 * dialogs. Open dialogs form a stack (Dialogs.Top is the last one opened and still open); an
 * InputDialog edits a TextReceiver's text within a limit and gives the text to it on Submit.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.0.0")]
    public class ApiPlugin : BaseUnityPlugin
    {
    }

    public static class Dialogs
    {
        internal static readonly List<Dialog> Open = new List<Dialog>();

        public static Dialog Top => Open.Count > 0 ? Open[Open.Count - 1] : null;
    }

    public abstract class Dialog
    {
        public readonly Vector2 Size;

        protected Dialog(Vector2 size) { Size = size; }

        public bool IsOpen { get; private set; }

        public void Show()
        {
            if (IsOpen) return;
            IsOpen = true;
            Dialogs.Open.Add(this);
        }

        public void Close()
        {
            IsOpen = false;
            Dialogs.Open.Remove(this);
        }
    }

    public class InputDialog : Dialog
    {
        public readonly TextReceiver Receiver;
        public readonly string Text;
        public readonly int Limit;

        public InputDialog(TextReceiver receiver, int limit) : base(new Vector2(400, 200))
        {
            Receiver = receiver;
            Text = receiver.GetText();
            Limit = limit;
        }

        public void Submit(string text)
        {
            Receiver.SetText(text);
            Close();
        }
    }
}
