/*
 * Turns a config entry's button into an inline text editor. Create lays a hidden TMP_InputField
 * over the button's label and wires the click, change and end-edit callbacks. Only one binding is
 * active at a time: Begin commits any previous binding, swaps the label for the field and
 * remembers the serialized value so that Cancel can restore it. Every change is written to the
 * entry at once, so the label and the config stay in step while typing. Update is meant to be
 * called each frame while editing; it cancels on Pad.Back() and tracks mouse drags, so End can
 * reopen the field when a text-selection drag leaves its bounds.
 */
using System;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ModSettingsMenu.Configuration;

namespace ModSettingsMenu.Runtime;

internal sealed class ConfigTextEditor
{
    /// <summary>
    /// Holds everything one edited entry needs. The closures registered in Create capture it, so
    /// each callback knows which entry fired.
    /// </summary>
    private sealed class Binding
    {
        public ConfigEntryBase Entry;
        public Button Button;
        public TMP_Text Display;
        public GameObject InputObject;
        public TMP_InputField Field;
    }

    /// <summary>
    /// The binding being edited, or null when idle; IsEditing and every callback compare against
    /// it.
    /// </summary>
    private Binding _active;
    /// <summary>
    /// Serialized value taken in Begin; Cancel writes it back.
    /// </summary>
    private string _original;
    /// <summary>
    /// True only inside Cancel, so the Change and End callbacks it may trigger return early instead
    /// of saving.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Whether the current left-button press began inside the active input's rectangle.
    /// </summary>
    private bool _dragStartedInside;
    private bool _dragMovedOutside;
    /// <summary>
    /// Frames after an outside drag ends during which End still treats a loss of focus as
    /// drag-caused; set to 2, counted down in Update only while the button is up.
    /// </summary>
    private int _dragGraceFrames;

    public bool IsEditing => _active != null;

    public Button Create(ConfigEntryBase entry, Button button, TMP_Text text)
    {
        // Returns null on any missing argument or failed input build, so the caller can tell the
        // button was not converted.
        if (entry == null || button == null || text == null) return null;

        // If the button has a CanvasGroup, it is forced interactive so clicks reach onClick.
        CanvasGroup overlay = button.GetComponent<CanvasGroup>();
        if (overlay != null)
        {
            overlay.interactable = true;
            overlay.blocksRaycasts = true;
        }

        button.interactable = true;
        text.raycastTarget = true;
        if (button.targetGraphic != null) button.targetGraphic.raycastTarget = true;

        RectTransform rect = button.GetComponent<RectTransform>();
        // Widens the button to 760 units and keeps its height.
        if (rect != null) rect.sizeDelta = new Vector2(760f, rect.sizeDelta.y);
        GameObject input = CreateInputObject(button.gameObject, text, out TMP_InputField field);
        if (input == null || field == null) return null;
        // Preloads the current value without notifying, so Change does not save it straight back.
        field.SetTextWithoutNotify(entry.GetSerializedValue() ?? string.Empty);
        field.interactable = false;
        input.SetActive(false);

        Binding binding = new() { Entry = entry, Button = button, Display = text, InputObject = input, Field = field };
        // Replaces any existing onClick listeners instead of adding to them, so a click only
        // starts editing. Each lambda goes through DelegateSupport.ConvertDelegate to become an
        // Il2Cpp UnityAction.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>((Action)(() => Begin(binding))));
        field.onValueChanged = new TMP_InputField.OnChangeEvent();
        field.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<string>>((Action<string>)(value => Change(binding, value))));
        field.onEndEdit = new TMP_InputField.SubmitEvent();
        field.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<string>>((Action<string>)(value => End(binding, value))));

        return button;
    }

    /// <summary>
    /// Builds a "Text Input" child that stretches over the parent. It holds a transparent raycast
    /// Image, a masked viewport and a clone of the label as the field's text. If any step fails, it
    /// destroys the partial object and returns null with field null.
    /// </summary>
    private static GameObject CreateInputObject(GameObject parent, TMP_Text display, out TMP_InputField field)
    {
        field = null;
        if (parent == null || display == null) return null;

        GameObject input = new("Text Input", new Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[] { Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>(), Il2CppInterop.Runtime.Il2CppType.Of<Image>(), Il2CppInterop.Runtime.Il2CppType.Of<TMP_InputField>() }));
        input.transform.SetParent(parent.transform, false);
        RectTransform inputRect = input.GetComponent<RectTransform>();
        inputRect.anchorMin = Vector2.zero;
        inputRect.anchorMax = Vector2.one;
        inputRect.offsetMin = Vector2.zero;
        inputRect.offsetMax = Vector2.zero;
        inputRect.localScale = Vector3.one;

        Image raycast = input.GetComponent<Image>();
        // Alpha zero makes the Image invisible, but it still receives pointer hits and acts as the
        // field's target graphic.
        raycast.color = new Color(1f, 1f, 1f, 0f);
        raycast.raycastTarget = true;

        RectTransform viewport = CreateViewport(input.transform);
        if (viewport == null)
        {
            UnityEngine.Object.Destroy(input);
            return null;
        }

        GameObject textObject = UnityEngine.Object.Instantiate(display.gameObject, viewport);
        if (textObject == null)
        {
            UnityEngine.Object.Destroy(input);
            return null;
        }
        LocalizedText localized = textObject.GetComponent<LocalizedText>();
        // DestroyImmediate removes the cloned LocalizedText in this frame, before the clone is set
        // up as the field's text component.
        if (localized != null) UnityEngine.Object.DestroyImmediate(localized);

        TMP_Text text = textObject.GetComponent<TMP_Text>();
        if (text == null)
        {
            text = textObject.GetComponentInChildren<TMP_Text>(true);
        }
        RectTransform textRect = text?.GetComponent<RectTransform>();
        if (text == null || textRect == null)
        {
            UnityEngine.Object.Destroy(input);
            return null;
        }

        textObject.name = "Text Input Value";
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        // No wrapping and Overflow keep the value on one line, which the viewport's RectMask2D
        // clips.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;

        field = input.GetComponent<TMP_InputField>();
        field.targetGraphic = raycast;
        field.textViewport = viewport;
        field.textComponent = text;
        field.contentType = TMP_InputField.ContentType.Standard;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // A limit of 0 means TMP puts no cap on length.
        field.characterLimit = 0;
        field.readOnly = false;
        field.richText = false;
        // Selecting the field does not start editing; Begin calls ActivateInputField itself.
        field.shouldActivateOnSelect = false;
        field.shouldHideMobileInput = true;
        field.shouldHideSoftKeyboard = true;
        field.onFocusSelectAll = false;
        // With this set, Escape sets wasCanceled, and End turns that into Cancel.
        field.restoreOriginalTextOnEscape = true;
        return input;
    }

    /// <summary>
    /// Creates a "Text Viewport" with a RectMask2D that fills root, inset 10 units on the left and
    /// right; it returns null if no RectTransform is present.
    /// </summary>
    private static RectTransform CreateViewport(Transform root)
    {
        if (root == null) return null;
        GameObject node = new("Text Viewport", new Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[] { Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>(), Il2CppInterop.Runtime.Il2CppType.Of<RectMask2D>() }));
        node.transform.SetParent(root, false);
        RectTransform rect = node.GetComponent<RectTransform>();
        if (rect == null)
        {
            UnityEngine.Object.Destroy(node);
            return null;
        }
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(10f, 0f);
        rect.offsetMax = new Vector2(-10f, 0f);
        rect.localScale = Vector3.one;
        return rect;
    }

    /// <summary>
    /// Returns true only when Pad.Back() was consumed by cancelling; it returns false when idle and
    /// on all other frames.
    /// </summary>
    public bool Update()
    {
        if (_active == null) return false;
        if (Pad.Back()) { Cancel(); return true; }

        // track click-drag selections that leave the input before releasing
        if (Input.GetMouseButtonDown(0))
        {
            // On press, records whether it landed inside the input, testing in screen space with a
            // null camera.
            RectTransform rect = _active.InputObject?.GetComponent<RectTransform>();
            _dragStartedInside = rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, new Vector2(Input.mousePosition.x, Input.mousePosition.y), null);
            _dragMovedOutside = false;
            _dragGraceFrames = 0;
        }
        else if (_dragStartedInside && Input.GetMouseButton(0))
        {
            RectTransform rect = _active.InputObject?.GetComponent<RectTransform>();
            if (rect != null && !RectTransformUtility.RectangleContainsScreenPoint(rect, new Vector2(Input.mousePosition.x, Input.mousePosition.y), null))
                _dragMovedOutside = true;
        }
        // Releasing after an outside drag opens a two-frame grace window; each later frame with
        // the button up lowers it, 2 → 1 → 0.
        if (Input.GetMouseButtonUp(0) && _dragStartedInside && _dragMovedOutside) _dragGraceFrames = 2;
        else if (!Input.GetMouseButton(0) && _dragGraceFrames > 0) _dragGraceFrames--;

        return false;
    }

    /// <summary>
    /// Saves the field's text and leaves edit mode. State is cleared before DeactivateInputField,
    /// so an End it triggers sees _active null and skips the refocus branch.
    /// </summary>
    public void Commit()
    {
        if (_active == null) return;
        Binding binding = _active;
        _active = null;
        _original = null;
        _dragStartedInside = false;
        _dragMovedOutside = false;
        _dragGraceFrames = 0;
        Save(binding, binding.Field?.text);
        binding.Field?.DeactivateInputField(false);
        SetEditing(binding, false);
    }

    /// <summary>
    /// Puts the value from Begin back into the field, the label and the entry; returns false if
    /// nothing was being edited.
    /// </summary>
    public bool Cancel()
    {
        if (_active == null) return false;
        Binding binding = _active;
        string original = _original ?? string.Empty;
        _active = null;
        _original = null;
        _dragStartedInside = false;
        _dragMovedOutside = false;
        _dragGraceFrames = 0;

        // restore while ignoring field callbacks
        _restoring = true;
        binding.Field?.SetTextWithoutNotify(original);
        NativeUi.SetText(binding.Display, original);
        Save(binding, original);
        binding.Field?.DeactivateInputField(false);
        SetEditing(binding, false);
        // Cleared only after deactivation, so callbacks fired by it are ignored.
        _restoring = false;
        return true;
    }

    private void Begin(Binding binding)
    {
        // Clicking the active binding again does nothing; clicking another one first commits the
        // previous edit.
        if (binding == null || _active == binding) return;
        Commit();

        _active = binding;
        _original = binding.Entry.GetSerializedValue() ?? string.Empty;
        _dragStartedInside = false;
        _dragMovedOutside = false;
        _dragGraceFrames = 0;
        binding.Field.SetTextWithoutNotify(_original);
        SetEditing(binding, true);
        NativeUi.Select(binding.Field.gameObject);
        binding.Field.ActivateInputField();
        // Places the caret at the end without selecting text.
        binding.Field.MoveTextEnd(false);
    }

    /// <summary>
    /// Saves on every keystroke and updates the hidden label, so the entry is live during editing.
    /// </summary>
    private void Change(Binding binding, string value)
    {
        if (_restoring) return;
        Save(binding, value);
        NativeUi.SetText(binding.Display, value);
    }

    /// <summary>
    /// Runs when the field submits or loses focus. Escape goes to Cancel. Otherwise it saves, then
    /// checks whether focus was lost to a selection drag: with no Enter held, no new click outside,
    /// and a drag in progress or within the grace window, it refocuses the field and restarts the
    /// window. In every other case it clears state and shows the label.
    /// </summary>
    private void End(Binding binding, string value)
    {
        if (_restoring) return;
        if (binding.Field?.wasCanceled == true) { Cancel(); return; }
        Save(binding, value);
        NativeUi.SetText(binding.Display, value);
        bool enter = Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
        bool outside = Input.GetMouseButtonDown(0) && !IsPointerInside(binding);
        // Holds while the button is held or was just released this frame, but not on a fresh
        // press.
        bool draggedOutside = _active == binding && _dragStartedInside && (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0)) && !Input.GetMouseButtonDown(0);
        if (_active == binding && !enter && !outside && (draggedOutside || _dragMovedOutside || _dragGraceFrames > 0))
        {
            _dragMovedOutside = false;
            _dragGraceFrames = 2;
            NativeUi.Select(binding.Field.gameObject);
            binding.Field.ActivateInputField();
            return;
        }
        // State is cleared only if this binding is still active; a late End from an older binding
        // only hides its own field.
        if (_active == binding)
        {
            _active = null;
            _original = null;
            _dragStartedInside = false;
            _dragMovedOutside = false;
            _dragGraceFrames = 0;
        }
        SetEditing(binding, false);
    }

    private static bool IsPointerInside(Binding binding)
    {
        RectTransform rect = binding?.InputObject?.GetComponent<RectTransform>();
        return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, new Vector2(Input.mousePosition.x, Input.mousePosition.y), null);
    }

    /// <summary>
    /// Switches between label mode and edit mode; the button is disabled while its field is shown.
    /// </summary>
    private static void SetEditing(Binding binding, bool editing)
    {
        if (binding?.Button != null) binding.Button.interactable = !editing;
        if (binding?.Display != null) binding.Display.gameObject.SetActive(!editing);
        if (binding?.InputObject != null) binding.InputObject.SetActive(editing);
        if (binding?.Field != null) binding.Field.interactable = editing;
    }

    /// <summary>
    /// A null value is saved as an empty string; the result of TrySetSerializedValue is ignored.
    /// </summary>
    private static void Save(Binding binding, string value)
    {
        if (binding == null || binding.Entry == null) return;
        ConfigValues.TrySetSerializedValue(binding.Entry, value ?? string.Empty);
    }
}
