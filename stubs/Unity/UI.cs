/*
 * Stands in for the Unity engine (which can't be had here): its UI parts. UnityEngine.Events'
 * UnityAction and UnityEvent (persistent calls, which a copy keeps, and runtime listeners, which it
 * doesn't), UnityEngine.UI's Button and Image, and TMPro's text and input field. Nothing is drawn:
 * they hold what they are given, and a button is clicked by invoking its onClick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [Serializable]
        class PersistentCall
        {
            public Object m_Target;
            public string m_MethodName;
        }

        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].m_MethodName;
        // What the editor records when a call is wired up in a prefab.
        public void AddPersistentListener(UnityAction call)
            => m_PersistentCalls.Add(new PersistentCall { m_Target = call.Target as Object, m_MethodName = call.Method.Name });

        public void Invoke()
        {
            foreach (var c in m_PersistentCalls.ToArray())
                if (c.m_Target) c.m_Target.GetType().GetMethod(c.m_MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c.m_Target, null);
            foreach (var l in _listeners.ToArray()) l();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public bool enableAutoSizing;
        public float fontSize = 36, fontSizeMax = 72;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        public bool richText = true;
        public TMP_Text textComponent;
        public int stringPosition, selectionStringAnchorPosition;
        public bool isFocused { get; private set; }

        // As TMP does, a limit above 0 cuts the text, also when the limit is set later.
        public string text
        {
            get => m_Text;
            set => m_Text = m_CharacterLimit > 0 && value?.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value ?? "";
        }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = value; text = m_Text; } }

        public void ActivateInputField() => isFocused = true;
        public void ForceLabelUpdate() { if (textComponent) textComponent.text = m_Text; }
    }
}
