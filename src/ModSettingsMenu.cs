/*
 * Builds a settings screen for one mod's configuration file out of cloned template objects,
 * picking a control for each entry from its type and allowed values. The plugin class subscribes
 * to the registry's refresh event and to language changes, then applies Harmony patches. Both
 * events are forwarded to the runtime controller. ConfigRows clears and rebuilds its rows for each
 * mod it is asked to show and writes edits back through the ConfigValues helpers. KeybindCapture
 * holds the one pending key capture between Begin and Finish, and its CaptureInput scans for a key
 * press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModSettingsMenu.Localization;
using SunkenlandLocalizationAPI.Api;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu
{
    /// <summary>
    /// Plugin entry point that connects the registry and localization events to the runtime menu
    /// controller and applies this assembly's patches.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("IxtaVex.Sunkenland.LocalizationAPI", "1.2.0")]
    public sealed class ModSettingsMenu : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony instance keyed by the plugin GUID; it is assigned only when construction in
        /// Awake does not throw.
        /// </summary>
        private Harmony _harmony;

        // ------------------------------
        // 生命周期
        // ------------------------------

        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Both event handlers are subscribed before patching, so they stay attached even if
        /// PatchAll throws and only the logged error remains.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Api.ModSettingsRegistry.RefreshRequested += RefreshMenus;
            LocalizationApi.LanguageChanged += RefreshLocalizedText;

            try
            {
                _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to initialize Mod Settings Menu: " + ex);
            }
        }

        /// <summary>
        /// Static handler for the registry's RefreshRequested event; it forwards to the
        /// controller's full Refresh.
        /// </summary>
        private static void RefreshMenus()
        {
            Runtime.ModSettingsMenuController.Refresh();
        }

        /// <summary>
        /// The language argument is not used; the controller re-reads its localized text by itself.
        /// </summary>
        private static void RefreshLocalizedText(string language)
        {
            Runtime.ModSettingsMenuController.RefreshLocalizedText();
        }
    }
}

namespace ModSettingsMenu.Runtime
{
    /// <summary>
    /// Creates and owns the rows under one content transform: a heading per section, one control
    /// row per entry, and an optional mod info row.
    /// </summary>
    internal sealed class ConfigRows
    {
        private readonly Transform _content;
        /// <summary>
        /// _row, _heading, _toggle and _dropdown are templates that get cloned; they are never
        /// modified or activated here.
        /// </summary>
        private readonly GameObject _row;
        private readonly GameObject _heading;
        private readonly GameObject _toggle;
        private readonly GameObject _dropdown;
        private readonly KeybindCapture _keybindCapture;
        private readonly ModInfoRow _info;
        /// <summary>
        /// Only rows that reached CompleteRow are listed here, so ClearRows removes exactly what a
        /// build has shown.
        /// </summary>
        private readonly List<GameObject> _createdRows = new List<GameObject>();

        public ConfigRows(Transform content, GameObject row, GameObject heading, GameObject toggle, GameObject dropdown, KeybindCapture keybindCapture, ModInfoRow info)
        {
            _content = content;
            _row = row;
            _heading = heading;
            _toggle = toggle;
            _dropdown = dropdown;
            _keybindCapture = keybindCapture;
            _info = info;
        }

        /// <summary>
        /// A null mod gives a single "no configurable mods" heading. Otherwise the info row comes
        /// first, then entries grouped by section, each group under its own heading.
        /// </summary>
        public void Build(Configuration.ModConfig mod)
        {
            ClearRows();

            if (mod == null)
            {
                CreateHeading(I18n.Text("menu.no_configurable_mods"));
            }
            else
            {
                // The info row is optional: with no ModInfoRow, or a null result from Create, no
                // row is added.
                GameObject modInfo = _info?.Create(mod);
                if (modInfo != null) CompleteRow(modInfo);

                // Sections are ordered by their configured order and then by name, and entries
                // inside a section by their order and then by key. Keeping a whole section
                // together is what allows a single heading per section below.
                List<ConfigEntryBase> entries = mod.ConfigFile.GetConfigEntries()
                    .OrderBy(entry => Configuration.ModSettingsOrder.GetSectionOrder(mod, entry.Definition.Section))
                    .ThenBy(entry => entry.Definition.Section, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => Configuration.ModSettingsOrder.GetEntryOrder(mod, entry))
                    .ThenBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                string currentSection = null;
                foreach (ConfigEntryBase entry in entries)
                {
                    // The case-insensitive match follows the sort, so "General" and "general"
                    // share one heading.
                    if (!string.Equals(currentSection, entry.Definition.Section, StringComparison.OrdinalIgnoreCase))
                    {
                        currentSection = entry.Definition.Section;
                        CreateHeading(SplitName(LocalizationApi.GetConfigSection(currentSection, mod.ConfigFile)));
                    }

                    CreateEntryRow(mod, entry);
                }
            }

            // The layout is rebuilt once, after every row exists, and not after each row.
            LayoutRebuild();
        }

        /// <summary>
        /// Every entry is set back to its DefaultValue, one at a time; an entry whose set fails
        /// keeps its current value. The rebuild then makes every control show the values now
        /// stored.
        /// </summary>
        public void Reset(Configuration.ModConfig mod)
        {
            if (mod == null) return;
            foreach (ConfigEntryBase entry in mod.ConfigFile.GetConfigEntries())
                Configuration.ConfigValues.TrySetValue(entry, entry.DefaultValue);
            Build(mod);
        }

        /// <summary>
        /// Rows that Unity has already destroyed compare equal to null and are skipped.
        /// </summary>
        private void ClearRows()
        {
            foreach (GameObject row in _createdRows) if (row != null) UnityEngine.Object.Destroy(row);
            _createdRows.Clear();
        }

        private void CreateHeading(string text)
        {
            GameObject row = UnityEngine.Object.Instantiate(_heading, _content);
            row.name = "Mod Settings Section - " + text;
            // Clones start out inactive and are turned on only in CompleteRow, once they have been
            // configured.
            row.SetActive(false);
            NativeUi.DisableLocalization(row);
            NativeUi.SetText(row, text);
            CompleteRow(row);
        }

        /// <summary>
        /// Control choice order: bool, KeyCode, other enum, list of acceptable values, numeric
        /// range on a slider-capable type, and text input last. The KeyCode check has to come
        /// before IsEnum, or key bindings would become dropdowns.
        /// </summary>
        private void CreateEntryRow(Configuration.ModConfig mod, ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            AcceptableValueBase values = entry.Description?.AcceptableValues;

            if (type == typeof(bool)) { CreateBoolRow(entry); return; }
            if (type == typeof(KeyCode)) { CreateKeybindRow(entry); return; }
            if (type.IsEnum) { CreateDropdownRow(entry, Enum.GetValues(type).Cast<object>().ToList()); return; }
            // A list of acceptable values turns even a string or number entry into a dropdown.
            if (Configuration.ConfigValues.TryGetAcceptableValues(values, out IReadOnlyList<object> options))
            {
                CreateDropdownRow(entry, options);
                return;
            }

            // A range alone is not enough; the setting type must also pass IsSliderType, otherwise
            // the entry gets a text input.
            if (Configuration.ConfigValues.TryGetNumericRange(values, out float min, out float max)
                && Configuration.ConfigValues.IsSliderType(type))
            {
                CreateSliderRow(mod, entry, min, max);
                return;
            }

            CreateInputRow(entry);
        }

        /// <summary>
        /// Uses the toggle template; it falls back to a text input row when the clone has no
        /// Toggle.
        /// </summary>
        private void CreateBoolRow(ConfigEntryBase entry)
        {
            GameObject row = UnityEngine.Object.Instantiate(_toggle, _content);
            row.name = GetRowName(entry);
            row.SetActive(false);
            NativeUi.DisableLocalization(row);

            Toggle toggle = row.GetComponent<Toggle>();
            if (toggle == null)
            {
                UnityEngine.Object.Destroy(row);
                CreateInputRow(entry);
                return;
            }

            // Replacing the event drops any listeners copied from the template, so only the
            // handler below writes to the entry.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.SetIsOnWithoutNotify((bool)entry.BoxedValue);
            toggle.onValueChanged.AddListener(value =>
            {
                // If the write is rejected, the checkbox returns to the stored value without
                // firing the event again.
                if (!Configuration.ConfigValues.TrySetValue(entry, value))
                    toggle.SetIsOnWithoutNotify((bool)entry.BoxedValue);
            });
            NativeUi.SetText(row, GetSettingText(entry));
            CompleteRow(row);
        }

        /// <summary>
        /// Reuses the value box as a button. Clicking it hands the entry to the shared
        /// KeybindCapture, which overwrites the button label until capture ends.
        /// </summary>
        private void CreateKeybindRow(ConfigEntryBase entry)
        {
            GameObject row = NewRow(GetRowName(entry));
            HideSlider(row);
            Transform background = NativeUi.FindValueBackground(row);
            SetValueLayout(row, background, 0.65f, 20f);
            TMP_Text buttonText = NativeUi.FindValueText(row);
            // A Button is added to the value background when the template has none; with no
            // background, the row falls back to text input.
            Button button = background == null ? null : (background.GetComponent<Button>() ?? background.gameObject.AddComponent<Button>());
            if (button == null || buttonText == null)
            {
                UnityEngine.Object.Destroy(row);
                CreateInputRow(entry);
                return;
            }
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => _keybindCapture.Begin(entry, button, buttonText));
            NativeUi.SetRowTitle(row, GetSettingText(entry));
            buttonText.text = KeybindCapture.FormatKeyCode(entry.BoxedValue);
            CompleteRow(row);
        }

        /// <summary>
        /// The slider is built on the generic row template. Values are snapped to a step taken from
        /// the mod's metadata or derived from the range and type, and each snapped value is written
        /// back to the entry.
        /// </summary>
        private void CreateSliderRow(Configuration.ModConfig mod, ConfigEntryBase entry, float min, float max)
        {
            GameObject row = NewRow(GetRowName(entry));

            Slider slider = row.GetComponentInChildren<Slider>(true);
            if (slider == null)
            {
                UnityEngine.Object.Destroy(row);
                CreateInputRow(entry);
                return;
            }

            Transform valueBackground = NativeUi.FindValueBackground(row);
            SetValueLayout(row, valueBackground, 0.75f, 20f);

            Image sliderFill = slider.fillRect == null ? null : slider.fillRect.GetComponent<Image>();
            double? step = Configuration.ModSettingsMetadata.GetSliderStep(mod, entry);
            double sliderStep = Configuration.ConfigValues.GetSliderStep(min, max, entry.SettingType, step);
            // The stored value is converted to float and snapped before display, so a value
            // between steps shows at the nearest allowed position.
            float roundedValue = Configuration.ConfigValues.SnapSliderValue(Convert.ToSingle(entry.BoxedValue, System.Globalization.CultureInfo.InvariantCulture), min, max, entry.SettingType, sliderStep);

            slider.minValue = min;
            slider.maxValue = max;
            // Integral setting types also make the slider move in whole numbers only.
            slider.wholeNumbers = Configuration.ConfigValues.IsIntegralType(entry.SettingType);
            slider.SetValueWithoutNotify(roundedValue);

            TMP_Text valueText = NativeUi.FindValueText(row);
            slider.onValueChanged.AddListener(sliderValue =>
            {
                float snapped = Configuration.ConfigValues.SnapSliderValue(sliderValue, min, max, entry.SettingType, sliderStep);
                // Snapping is re-applied without notify only when the drag moved more than 0.0001
                // off a step, which keeps the slider from triggering itself.
                if (Math.Abs(sliderValue - snapped) > 0.0001f) slider.SetValueWithoutNotify(snapped);

                object value = Configuration.ConfigValues.ConvertSliderValue(snapped, entry.SettingType);
                // When the entry rejects the value, the slider returns to the stored value. The
                // label below always shows the stored value, not the dragged one.
                if (!Configuration.ConfigValues.TrySetValue(entry, value))
                {
                    float fallback = Convert.ToSingle(entry.BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
                    slider.SetValueWithoutNotify(fallback);
                }

                if (valueText != null) valueText.text = Configuration.ConfigValues.FormatValue(entry.BoxedValue);
                UpdateSliderFill(sliderFill, slider);
            });

            NativeUi.SetRowTitle(row, GetSettingText(entry));
            // The first label is made from the snapped value, so it can differ from a stored value
            // that sits off-step.
            if (valueText != null) valueText.text = Configuration.ConfigValues.FormatValue(Configuration.ConfigValues.ConvertSliderValue(roundedValue, entry.SettingType));
            CompleteRow(row);
        }

        /// <summary>
        /// Options are listed in the order of the values list, each labelled with its localized
        /// value text or, failing that, its formatted value.
        /// </summary>
        private void CreateDropdownRow(ConfigEntryBase entry, IReadOnlyList<object> values)
        {
            GameObject row = NewRow(GetRowName(entry));
            HideSlider(row);
            SetValueLayout(row, NativeUi.FindValueBackground(row), 0.65f, 20f);
            TMP_Dropdown dropdown = AddControl<TMP_Dropdown>(row, _dropdown);
            // An empty value list or a missing dropdown control makes the row fall back to a text
            // input.
            if (dropdown == null || values.Count == 0)
            {
                UnityEngine.Object.Destroy(row);
                CreateInputRow(entry);
                return;
            }

            dropdown.ClearOptions();
            foreach (object value in values) dropdown.options.Add(new TMP_Dropdown.OptionData(GetConfigValueText(entry, value)));
            // The selected index is the first value equal to the stored value; with no match,
            // index 0 is shown.
            int selectedIndex = values.Select((value, index) => new { value, index }).FirstOrDefault(item => object.Equals(item.value, entry.BoxedValue))?.index ?? 0;
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dropdown.SetValueWithoutNotify(selectedIndex);
            dropdown.RefreshShownValue();
            dropdown.onValueChanged.AddListener(index =>
            {
                // Indices outside the list are ignored, so a stale index can never reach the
                // values list.
                if (index < 0 || index >= values.Count) return;
                if (!Configuration.ConfigValues.TrySetValue(entry, values[index]))
                {
                    // After a rejected write, the selection moves back to the stored value's
                    // index, found the same way as the first selection.
                    int fallback = values.Select((value, valueIndex) => new { value, valueIndex }).FirstOrDefault(item => object.Equals(item.value, entry.BoxedValue))?.valueIndex ?? 0;
                    dropdown.SetValueWithoutNotify(fallback);
                    dropdown.RefreshShownValue();
                }
            });
            NativeUi.SetRowTitle(row, GetSettingText(entry));
            CompleteRow(row);
        }

        /// <summary>
        /// Last fallback for every other row kind. If the template has no value background or value
        /// text, the row is destroyed and the entry gets no row at all.
        /// </summary>
        private void CreateInputRow(ConfigEntryBase entry)
        {
            GameObject row = NewRow(GetRowName(entry));
            HideSlider(row);
            Transform valueBackground = NativeUi.FindValueBackground(row);
            TMP_Text valueText = NativeUi.FindValueText(row);
            if (valueBackground == null || valueText == null)
            {
                UnityEngine.Object.Destroy(row);
                return;
            }

            SetValueLayout(row, valueBackground, 0.3f, 20f);

            // The input field is built in code as a white box inside the value background, inset
            // by 10 units from its top and bottom.
            GameObject inputObject = new GameObject("Input", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            inputObject.transform.SetParent(valueBackground, false);
            RectTransform inputRect = inputObject.GetComponent<RectTransform>();
            NativeUi.Stretch(inputRect);
            inputRect.offsetMin = new Vector2(0f, 10f);
            inputRect.offsetMax = new Vector2(0f, -10f);

            Image inputImage = inputObject.GetComponent<Image>();
            inputImage.color = Color.white;

            Button background = valueBackground.GetComponent<Button>();
            PrepareBackground(background);
            // The template button is neutralised and its graphic made fully clear, so only the
            // white input box is visible.
            if (background != null && background.targetGraphic != null) background.targetGraphic.color = Color.clear;

            // The RectMask2D viewport clips long text, with 12 units of padding at the sides and 2
            // at the top and bottom.
            GameObject viewport = new GameObject("Text Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(inputObject.transform, false);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            NativeUi.Stretch(viewportRect);
            viewportRect.offsetMin = new Vector2(12f, 2f);
            viewportRect.offsetMax = new Vector2(-12f, -2f);

            TMP_InputField input = inputObject.GetComponent<TMP_InputField>();
            // The template's own value text is moved into the viewport and used as the field's
            // text component, which keeps the game's font.
            valueText.transform.SetParent(viewport.transform, false);
            valueText.color = Color.black;
            valueText.alignment = TextAlignmentOptions.Left;
            valueText.raycastTarget = false;

            input.targetGraphic = inputImage;
            input.textViewport = viewportRect;
            input.textComponent = valueText;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.onEndEdit = new TMP_InputField.SubmitEvent();
            input.SetTextWithoutNotify(entry.GetSerializedValue());
            input.onEndEdit.AddListener(value =>
            {
                // Input is parsed only on end-edit; text that cannot be set as the entry's value
                // is replaced with the stored serialized value.
                if (!Configuration.ConfigValues.TrySetSerializedValue(entry, value))
                    input.SetTextWithoutNotify(entry.GetSerializedValue());
            });

            NativeUi.SetRowTitle(row, GetSettingText(entry));
            CompleteRow(row);
        }

        /// <summary>
        /// Activation and tracking are done together, so a tracked row is always a finished one.
        /// </summary>
        private void CompleteRow(GameObject row)
        {
            row.SetActive(true);
            _createdRows.Add(row);
        }

        /// <summary>
        /// Each clone goes under _content and has its localization turned off, so the template's
        /// localizer cannot overwrite the text set here.
        /// </summary>
        private GameObject NewRow(string name)
        {
            GameObject row = UnityEngine.Object.Instantiate(_row, _content);
            row.name = name;
            row.SetActive(false);
            NativeUi.DisableLocalization(row);
            return row;
        }

        /// <summary>
        /// Hides the value text, neutralises the background button, clones the source control into
        /// the value background, and returns its first T, inactive children included. Returns null
        /// when the background or the source is missing.
        /// </summary>
        private T AddControl<T>(GameObject row, GameObject source) where T : UnityEngine.Component
        {
            Transform valueBackground = NativeUi.FindValueBackground(row);
            if (valueBackground == null || source == null) return null;
            TMP_Text valueText = NativeUi.FindValueText(row);
            if (valueText != null) valueText.gameObject.SetActive(false);
            PrepareBackground(valueBackground.GetComponent<Button>());

            GameObject control = UnityEngine.Object.Instantiate(source, valueBackground);
            control.name = source.name;
            NativeUi.DisableLocalization(control);
            NativeUi.Stretch(control.GetComponent<RectTransform>());
            return control.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// Positions the title and value by anchors: with titleWidth 0.65 the title fills 0–65% of
        /// the row and the value fills 65–100%, minus rightInset (20) units on the right.
        /// </summary>
        private static void SetValueLayout(GameObject row, Transform valueBackground, float titleWidth, float rightInset)
        {
            RectTransform titleRect = row.transform.Find("TitleAndSlider") as RectTransform;
            RectTransform valueRect = valueBackground as RectTransform;
            if (titleRect == null || valueRect == null) return;

            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            // The HorizontalLayoutGroup is disabled because it would otherwise override the
            // anchors set below.
            if (layout != null) layout.enabled = false;

            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = new Vector2(titleWidth, 1f);
            titleRect.offsetMin = new Vector2(10f, 0f);
            titleRect.offsetMax = new Vector2(-10f, 0f);

            valueRect.anchorMin = new Vector2(titleWidth, 0f);
            valueRect.anchorMax = Vector2.one;
            valueRect.offsetMin = new Vector2(10f, 0f);
            valueRect.offsetMax = new Vector2(-rightInset, 0f);
        }

        /// <summary>
        /// The content is rebuilt twice, once before and once after _info.Repair, so the repair
        /// works with measured sizes and its changes are laid out as well.
        /// </summary>
        private void LayoutRebuild()
        {
            RectTransform content = _content.GetComponent<RectTransform>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            _info?.Repair();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            ScrollRect scrollRect = _content.GetComponentInParent<ScrollRect>();
            // A normalized position of 1 scrolls the list to the top.
            if (scrollRect != null) scrollRect.verticalNormalizedPosition = 1f;
        }

        private static string GetRowName(ConfigEntryBase entry)
        {
            return "Mod Setting - " + entry.Definition.Key;
        }

        private static string GetSettingText(ConfigEntryBase entry)
        {
            return SplitName(LocalizationApi.GetConfigDisplayName(entry));
        }

        private static string GetConfigValueText(ConfigEntryBase entry, object value)
        {
            return LocalizationApi.TryGetConfigDisplayValue(entry, value, out string displayValue)
                ? displayValue
                : Configuration.ConfigValues.FormatValue(value);
        }

        /// <summary>
        /// Turns underscores into single spaces and puts a space before a capital that follows a
        /// lowercase letter or comes before one. Traces: "MaxHealth_Value" gives "Max Health
        /// Value", and "UIScale" gives "UI Scale".
        /// </summary>
        private static string SplitName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;

            var result = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '_')
                {
                    if (result.Length > 0 && result[result.Length - 1] != ' ') result.Append(' ');
                    continue;
                }

                bool startsNewWord = i > 0 && !char.IsWhiteSpace(text[i - 1]);
                // The check for an existing trailing space stops double spaces, for example after
                // an underscore that has already added one.
                if (char.IsUpper(c) && startsNewWord && (char.IsLower(text[i - 1]) || (i + 1 < text.Length && char.IsLower(text[i + 1])))
                    && result.Length > 0 && result[result.Length - 1] != ' ') result.Append(' ');
                result.Append(c);
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Fixes the background at its normal colour and turns off raycasts, clicks, transitions
        /// and navigation, so the control placed on top gets the input.
        /// </summary>
        private static void PrepareBackground(Button button)
        {
            if (button == null) return;
            Graphic graphic = button.targetGraphic;
            if (graphic != null)
            {
                graphic.color = button.colors.normalColor;
                graphic.raycastTarget = false;
            }

            button.onClick = new Button.ButtonClickedEvent();
            button.transition = Selectable.Transition.None;
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;
        }

        /// <summary>
        /// The slider object is deactivated and the CustomTMPSlider component on the row is
        /// disabled, leaving the title and value box.
        /// </summary>
        private static void HideSlider(GameObject row)
        {
            Slider slider = row.GetComponentInChildren<Slider>(true);
            if (slider != null) slider.gameObject.SetActive(false);
            CustomTMPSlider customSlider = row.GetComponent<CustomTMPSlider>();
            if (customSlider != null) customSlider.enabled = false;
        }

        /// <summary>
        /// fillAmount is the value's fraction of the range: min 0, max 10 and value 2.5 give 0.25.
        /// A range of zero or less gives 0.
        /// </summary>
        private static void UpdateSliderFill(Image fill, Slider slider)
        {
            if (fill == null || slider == null) return;
            float range = slider.maxValue - slider.minValue;
            fill.fillAmount = range <= 0f ? 0f : Mathf.Clamp01((slider.value - slider.minValue) / range);
        }
    }
    /// <summary>
    /// Holds at most one pending key capture. Begin starts it, and it ends through CaptureInput or
    /// Cancel; a second Begin replaces the first without restoring the earlier button's label.
    /// </summary>
    internal sealed class KeybindCapture
    {
        private ConfigEntryBase _entry;
        private TMP_Text _buttonText;
        /// <summary>
        /// The frame on which capture began; key presses from that frame are ignored.
        /// </summary>
        private int _startFrame;

        public bool IsActive => _entry != null;

        public void Begin(ConfigEntryBase entry, Button button, TMP_Text buttonText)
        {
            _entry = entry;
            _buttonText = buttonText;
            _startFrame = Time.frameCount;
            _buttonText.text = I18n.Text("menu.press_a_key");
            NativeUi.SelectObject(button.gameObject);
        }

        public void CaptureInput()
        {
            // Skipping the starting frame stops a key that started the capture on that frame from
            // being taken as the binding.
            if (Time.frameCount <= _startFrame) return;
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
            {
                // All KeyCode values are scanned and the first key pressed this frame wins;
                // KeyCode.None is skipped.
                if (keyCode == KeyCode.None || !Input.GetKeyDown(keyCode)) continue;
                // Escape cancels the capture and leaves the stored binding as it was.
                if (keyCode == KeyCode.Escape) Finish(false, KeyCode.None);
                else Finish(true, keyCode);
                return;
            }
        }

        public void Cancel()
        {
            if (IsActive) Finish(false, KeyCode.None);
        }

        /// <summary>
        /// KeyCode values show their enum name; any other value uses the shared formatter.
        /// </summary>
        public static string FormatKeyCode(object value)
        {
            return value is KeyCode keyCode ? keyCode.ToString() : Configuration.ConfigValues.FormatValue(value);
        }

        /// <summary>
        /// Whether the write succeeds, fails, or is skipped, the label ends up showing the entry's
        /// stored value whenever an entry is set. The passed key is shown only when no entry is
        /// pending. The capture state is then cleared.
        /// </summary>
        private void Finish(bool save, KeyCode keyCode)
        {
            if (save && _entry != null && !Configuration.ConfigValues.TrySetValue(_entry, keyCode))
                keyCode = (KeyCode)_entry.BoxedValue;
            else if (_entry != null)
                keyCode = (KeyCode)_entry.BoxedValue;
            if (_buttonText != null) _buttonText.text = FormatKeyCode(keyCode);
            _entry = null;
            _buttonText = null;
        }
    }
}
