/*
 * Stands in for the game's sign and text box (the game can't be had here). A Sign holds its text
 * and, when used, asks TextInput for new text with its 50-character limit. TextInput builds its
 * panel as the game's prefab has it: a 600x200 panel, hidden until asked, holding the input field
 * and OK and Cancel buttons at its bottom whose persistent clicks call OnEnter and OnCancel; the
 * Cancel button carries a gamepad hint. OK gives the field's text to the receiver.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Sign : MonoBehaviour, TextReceiver
{
    public string m_text = "";
    public int m_characterLimit = 50;

    public string GetText() => m_text;
    public void SetText(string text) => m_text = text;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        m_panel = Ui("panel", transform, 600, 200, 0, 0, .5f);
        m_panel.SetActive(false);
        m_inputField = Ui("InputField", m_panel.transform, 560, 80, 0, 30, .5f).AddComponent<TMP_InputField>();
        var label = Ui("Text", m_inputField.transform, 560, 80, 0, 0, .5f).AddComponent<TextMeshProUGUI>();
        label.enableAutoSizing = true;
        label.fontSizeMax = 40;
        m_inputField.textComponent = label;
        AddButton("OK", -90, OnEnter);
        var hint = Ui("Gamepad", AddButton("Cancel", 90, OnCancel).transform, 30, 30, -70, 0, .5f).AddComponent<UIGamePad>();
        hint.m_hint = Ui("Hint", hint.transform, 30, 30, 0, 0, .5f);
    }

    private Transform AddButton(string name, float x, UnityAction call)
    {
        var go = Ui(name, m_panel.transform, 160, 40, x, 30, 0);
        go.AddComponent<Button>().onClick.AddPersistentListener(call);
        Ui("Text", go.transform, 160, 40, 0, 0, .5f).AddComponent<TextMeshProUGUI>().text = name;
        return go.transform;
    }

    // centred on x, anchored at height ay of the parent
    private static GameObject Ui(string name, Transform parent, float w, float h, float x, float y, float ay)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, ay);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x, y);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel.SetActive(true);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.ActivateInputField();
    }

    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        OnCancel();
    }

    public void OnCancel()
    {
        m_queuedSign = null;
        m_panel.SetActive(false);
    }

    // the box closes when the sign it edits is destroyed
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_panel.activeSelf && m_queuedSign is Object sign && sign == null) OnCancel();
    }
}
