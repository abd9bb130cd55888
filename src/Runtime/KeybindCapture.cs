/*
 * Rebinds a config entry by key press. Begin records the entry and label and shows a prompt;
 * Capture, polled each frame, cancels on Pad.Back() or takes the first KeyCode pressed that frame.
 * Finish stores the key, keeps the old value if the store fails, and relabels. Format shows
 * KeyCode values with the game's glyph set and falls back to plain names.
 */
using BepInEx.Configuration;
using TMPro;
using ModSettingsMenu.Configuration;
using ModSettingsMenu.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime;

internal sealed class KeybindCapture
{
    private ConfigEntryBase _entry;
    private TMP_Text _text;

    public bool IsActive => _entry != null;

    public void Begin(ConfigEntryBase entry, Button button, TMP_Text text)
    {
        _entry = entry;
        _text = text;
        NativeUi.SetText(_text, I18nText("menu.press_key"));
        NativeUi.Select(button?.gameObject);
    }

    public void Capture()
    {
        if (_entry == null) return;
        if (Pad.Back()) { Cancel(); return; }
        // Scans KeyCode in enum order, so if several keys go down in one frame, the first listed
        // wins.
        foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None) continue;
            if (!Input.GetKeyDown(key)) continue;
            Finish(key);
            break;
        }
    }

    public void Cancel()
    {
        if (_entry == null) return;
        NativeUi.SetText(_text, Format(_entry.BoxedValue, _text));
        Clear();
    }

    public void Clear()
    {
        _entry = null;
        _text = null;
    }

    public static string Format(object value, TMP_Text text = null)
    {
        if (!(value is KeyCode key)) return ConfigValues.FormatValue(value);
        return FormatKey(key, text);
    }

    private void Finish(KeyCode key)
    {
        // If the store fails, the label shows the entry's current value, read back as a KeyCode.
        if (!ConfigValues.TrySetValue(_entry, key)) key = (KeyCode)_entry.BoxedValue;
        NativeUi.SetText(_text, Format(key, _text));
        Clear();
    }

    private static string FormatKey(KeyCode key, TMP_Text text)
    {
        try
        {
            ControllerGlyphSet glyphs = DevSettings.currentSettings?.controllerGlyphSet;
            if (glyphs != null)
            {
                GlyphText glyph = GetGlyph(glyphs, key);
                if (glyph != null && !string.IsNullOrWhiteSpace(glyph.glyphString))
                {
                    LocalizedText localized = text?.GetComponent<LocalizedText>();
                    LocalizedText.MaterialType materialType = localized == null ? LocalizedText.MaterialType.Regular : localized.materialType;
                    return glyphs.WrapInTags(glyph, materialType);
                }
            }
        }
        catch { }
        return GetFallbackText(key);
    }

    /// <summary>
    /// Mouse0 to Mouse2 use mouse glyphs; codes up to Menu use keyboard glyphs; later codes get
    /// null, which means fallback text.
    /// </summary>
    private static GlyphText GetGlyph(ControllerGlyphSet glyphs, KeyCode key) => key switch
    {
        KeyCode.Mouse0 => glyphs.GetMouseGlyphForElementName("Button 0"),
        KeyCode.Mouse1 => glyphs.GetMouseGlyphForElementName("Button 1"),
        KeyCode.Mouse2 => glyphs.GetMouseGlyphForElementName("Button 2"),
        _ when key <= KeyCode.Menu => glyphs.GetKeyboardGlyphForKeyCode(key),
        _ => null,
    };

    /// <summary>
    /// Mouse buttons are numbered from 1, so Mouse0 → "Mouse 1"; digit keys drop the prefix, so
    /// Alpha5 → "5".
    /// </summary>
    private static string GetFallbackText(KeyCode key) => key switch
    {
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        KeyCode.LeftShift or KeyCode.RightShift => "Shift",
        KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.AltGr => "Alt",
        KeyCode.Return or KeyCode.KeypadEnter => "Enter",
        KeyCode.Mouse0 => "Mouse 1",
        KeyCode.Mouse1 => "Mouse 2",
        KeyCode.Mouse2 => "Mouse 3",
        _ => key.ToString().StartsWith("Alpha", System.StringComparison.Ordinal)
            ? key.ToString().Substring("Alpha".Length)
            : key.ToString(),
    };

    private static string I18nText(string key)
        => I18n.Text(key);
}
