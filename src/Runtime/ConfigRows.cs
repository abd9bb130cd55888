/*
 * Builds a scrollable list of settings rows for one mod's BepInEx config by cloning template
 * objects, with one row per entry chosen by its value type, a heading whenever the section
 * changes, and a reset button at the end. Build clears the old rows, sorts the entries, creates
 * each row through New, and records the row's controls and optional left/right handler in two
 * parallel lists. It then drops rows without controls, sizes the content and links navigation.
 * Selection tracking, horizontal adjustment and navigation all look up the selected object in
 * those parallel lists. Free-text entries are edited through a ConfigTextEditor, whose pending
 * edit is committed before rows are destroyed or reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BigWalkLocalizationAPI.Api;
using ModSettingsMenu.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace ModSettingsMenu.Runtime;

/// <summary>
/// The GameObject parameters are row templates that New clones under content; the button template's
/// width also sets the horizontal position of every row.
/// </summary>
internal sealed class ConfigRows(Transform content,
                                 GameObject heading,
                                 GameObject binary,
                                 GameObject array,
                                 GameObject slider,
                                 GameObject button,
                                 GameObject keybind,
                                 KeybindCapture capture)
{
    private readonly Transform _content = content;
    private readonly GameObject _heading = heading, _binary = binary, _array = array,
                                _slider = slider, _button = button, _keybind = keybind;
    private readonly KeybindCapture _capture = capture;
    private readonly ConfigTextEditor _textEditor = new();
    private string? _pluginGuid;
    private Selectable? _category;
    private Selectable? _back;
    /// <summary>
    /// Last selection EnsureSelectionVisible acted on, so it scrolls only when the selection
    /// changes; Build resets it so the same object is scrolled to again after a rebuild.
    /// </summary>
    private GameObject? _lastSelected;
    /// <summary>
    /// Every cloned row, headings included, so Clear can destroy them all.
    /// </summary>
    private readonly List<GameObject> _rows = [];
    /// <summary>
    /// Controls per navigable row. Headings add nothing here, so an index in this list is not a
    /// layout row number or an index into _rows.
    /// </summary>
    private readonly List<List<Selectable>> _rowSelectables = [];
    /// <summary>
    /// Kept index-aligned with _rowSelectables; null means the row has no left/right adjustment and
    /// uses ordinary navigation.
    /// </summary>
    private readonly List<Action<int>?> _horizontal = [];

    public bool IsEditingText => _textEditor.IsEditing;

    /// <summary>
    /// The row counter covers headings, entries and the reset row. For example, sections with two
    /// entries and one entry give rows 0 to 5 and a content height of 6 × 130 = 780.
    /// </summary>
    public void Build(ModConfig? mod)
    {
        Clear();
        _lastSelected = null;
        if (mod == null) { _pluginGuid = null; return; }
        var guid = mod.Info.Metadata.GUID;
        if (!string.Equals(guid, _pluginGuid, StringComparison.OrdinalIgnoreCase))
            _pluginGuid = guid;
        // Sorts by section order, then section name, then entry order, then key, so entries that
        // share a section sit next to each other under their heading.
        var entries = mod.ConfigFile.Values
            .OrderBy(entry => ModSettingsOrder.GetSectionOrder(mod, entry.Definition.Section))
            .ThenBy(entry => entry.Definition.Section, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => ModSettingsOrder.GetEntryOrder(mod, entry))
            .ThenBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        string? section = null;
        var row = 0;
        foreach (var entry in entries)
        {
            if (!string.Equals(section, entry.Definition.Section, StringComparison.OrdinalIgnoreCase))
            {
                section = entry.Definition.Section;
                CreateHeading(LocalizationApi.GetConfigSection(section, mod.ConfigFile), row++);
            }
            Create(entry, row++);
        }
        // WireRows must run before ConnectNavigation, which reads element [0] of every row list
        // and would fail on an empty one.
        CreateReset(mod, row++);
        WireRows();
        SetContentSize(row);
        // Navigation is relinked only after an earlier ConnectNavigation call has stored the
        // category and back controls.
        if (_category != null || _back != null) ConnectNavigation(_category, _back);
    }

    public void Refresh(ModConfig? mod) => Build(mod);

    /// <summary>
    /// Linear search over all row controls; scrolls to the first row that holds the selected
    /// object.
    /// </summary>
    public void EnsureSelectionVisible()
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == null || selected == _lastSelected) return;
        _lastSelected = selected;
        for (var row = 0; row < _rowSelectables.Count; row++)
            for (var index = 0; index < _rowSelectables[row].Count; index++)
            {
                var selectable = _rowSelectables[row][index];
                if (selectable != null && selectable.gameObject == selected)
                {
                    ScrollToRow(row);
                    return;
                }
            }
    }

    public bool Update() => _textEditor.Update();
    public void CommitText() => _textEditor.Commit();

    /// <summary>
    /// Only slider events are replaced with empty ones; button listeners stay on their rows.
    /// </summary>
    public void DetachListeners()
    {
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            if (row == null) continue;
            foreach (var slider in row.GetComponentsInChildren<Slider>(true))
                slider.onValueChanged = new Slider.SliderEvent();
        }
    }

    public bool CancelText() => _textEditor.Cancel();

    /// <summary>
    /// Mouse-wheel scrolling applies only while the pointer is over the viewport. The null camera
    /// suits a screen-space overlay canvas.
    /// </summary>
    public void Scroll(float delta)
    {
        if (Mathf.Approximately(delta, 0f)) return;
        var scroll = _content.GetComponentInParent<ScrollRect>();
        var viewport = scroll?.viewport;
        if (scroll == null || viewport == null || !RectTransformUtility.RectangleContainsScreenPoint(
            viewport, new Vector2(Input.mousePosition.x, Input.mousePosition.y), null)) return;
        MoveContent(delta);
    }

    /// <summary>
    /// Same movement without the pointer check.
    /// </summary>
    public void ScrollDirect(float delta) => MoveContent(delta);

    /// <summary>
    /// Returns true only when the selected object belongs to a row that has a horizontal handler,
    /// after calling that handler; otherwise returns false and changes nothing.
    /// </summary>
    public bool MoveHorizontal(int direction)
    {
        if (direction == 0) return false;
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == null) return false;
        for (var row = 0; row < _rowSelectables.Count; row++)
        {
            if (_horizontal[row] == null) continue;
            foreach (var selectable in _rowSelectables[row])
                if (selectable != null && selectable.gameObject == selected)
                {
                    _horizontal[row]!(direction);
                    return true;
                }
        }
        return false;
    }

    /// <summary>
    /// Each unit of delta moves the content by 80. A positive delta lowers y toward the top. For
    /// example, with 1300 content, a 500 viewport, y = 40 and delta = 1, y becomes -40, which is
    /// clamped to 0.
    /// </summary>
    private void MoveContent(float delta)
    {
        if (Mathf.Approximately(delta, 0f)) return;
        var scroll = _content.GetComponentInParent<ScrollRect>();
        var content = _content.GetComponent<RectTransform>();
        var viewport = scroll?.viewport;
        if (scroll == null || content == null || viewport == null) return;
        var maximum = Mathf.Max(0f, content.rect.height - viewport.rect.height);
        if (maximum <= 0f) return;
        var position = content.anchoredPosition;
        position.y = Mathf.Clamp(position.y - delta * 80f, 0f, maximum);
        content.anchoredPosition = position;
    }

    /// <summary>
    /// Commits any pending text first so the edit is stored before its row disappears.
    /// </summary>
    private void Clear()
    {
        _textEditor.Commit();
        DetachListeners();
        for (var index = 0; index < _rows.Count; index++)
            if (_rows[index] != null)
            {
                // Destroy is deferred to the end of the frame, so the row is hidden at once to
                // keep it from showing in the meantime.
                _rows[index].SetActive(false);
                UnityEngine.Object.Destroy(_rows[index]);
            }
        _rows.Clear();
        _rowSelectables.Clear();
        _horizontal.Clear();
    }

    /// <summary>
    /// Order matters: KeyCode is an enum, so it must be tested before IsEnum or keybinds would
    /// become value lists. A numeric range becomes a slider only for slider types; anything else
    /// falls back to text input.
    /// </summary>
    private void Create(ConfigEntryBase entry, int index)
    {
        var type = entry.SettingType;
        AcceptableValueBase? acceptable = entry.Description?.AcceptableValues;
        if (type == typeof(bool)) CreateBool(entry, index);
        else if (type == typeof(KeyCode)) CreateKeybind(entry, index);
        else if (type.IsEnum || ConfigValues.TryGetAcceptableValues(acceptable, out _))
            CreateArray(entry, index);
        else if (ConfigValues.TryGetNumericRange(acceptable, out var min, out var max) &&
                 ConfigValues.IsSliderType(type)) CreateSlider(entry, index, min, max);
        else CreateInput(entry, index);
    }

    /// <summary>
    /// Left sets false ("off") and right sets true ("on"). refresh underlines the side that matches
    /// the stored value, read back after Set, so a rejected write leaves the display showing the
    /// real value.
    /// </summary>
    private void CreateBool(ConfigEntryBase entry, int index)
    {
        var row = New(_binary, index);
        var left = NativeUi.Require(row.transform, "GameObject/LeftOption").GetComponent<Button>();
        var right = NativeUi.Require(row.transform, "GameObject/RightOption").GetComponent<Button>();
        if (left == null || right == null) { UnityEngine.Object.Destroy(row); return; }
        Action refresh = () =>
        {
            var on = (bool)entry.BoxedValue;
            var leftText = left.GetComponentInChildren<TMP_Text>(true);
            var rightText = right.GetComponentInChildren<TMP_Text>(true);
            if (leftText != null) leftText.fontStyle = on ? FontStyles.Normal : FontStyles.Underline;
            if (rightText != null) rightText.fontStyle = on ? FontStyles.Underline : FontStyles.Normal;
        };
        Bind(left, () => { Set(entry, false); refresh(); });
        Bind(right, () => { Set(entry, true); refresh(); });
        SetTitle(row, entry);
        SetButtonText(left, I18n("value.off")); SetButtonText(right, I18n("value.on"));
        // The horizontal handler maps right to true and left to false instead of toggling.
        refresh(); AddSelectables(direction => { Set(entry, direction > 0); refresh(); }, left, right);
    }

    /// <summary>
    /// Cycles through the enum members or acceptable values, wrapping at both ends.
    /// </summary>
    private void CreateArray(ConfigEntryBase entry, int index)
    {
        var row = New(_array, index);
        var previous = NativeUi.Require(row.transform, "LeftButton").GetComponent<Button>();
        var next = NativeUi.Require(row.transform, "RightButton").GetComponent<Button>();
        var value = NativeUi.Require(row.transform, "Variable").GetComponentInChildren<TMP_Text>(true);
        var display = NativeUi.Require(row.transform, "Variable").GetComponent<Button>();
        var values = GetValues(entry);
        // An empty value list drops the row, and because no controls are recorded the row never
        // enters navigation.
        if (previous == null || next == null || value == null || values.Count == 0) { UnityEngine.Object.Destroy(row); return; }
        var selected = FindValue(values, entry.BoxedValue);
        Action<int> change = direction =>
        {
            // Wraps the index. For example, with 3 values, selected 0 and direction -1: (0 - 1 +
            // 3) % 3 = 2.
            selected = (selected + direction + values.Count) % values.Count;
            // If the write is rejected, the index is re-synced to the entry's actual value;
            // FindValue falls back to 0 when that value is not in the list.
            if (!ConfigValues.TrySetValue(entry, values[selected])) selected = FindValue(values, entry.BoxedValue);
            NativeUi.SetText(value, GetValueText(entry, values[selected]));
        };
        Bind(previous, () => change(-1));
        Bind(next, () => change(1));
        // The middle value button is turned back off, after New made it interactable, so only the
        // arrows change the value.
        if (display != null) display.interactable = false;
        SetTitle(row, entry);
        NativeUi.SetText(value, GetValueText(entry, values[selected]));
        AddSelectables(direction => change(direction), previous, next);
    }

    /// <summary>
    /// The slider works in whole step indices from 0 to stepCount, and ConfigValues maps between an
    /// index and the real value.
    /// </summary>
    private void CreateSlider(ConfigEntryBase entry, int index, double min, double max)
    {
        var row = New(_slider, index);
        var slider = NativeUi.Require(row.transform, "Slider").GetComponent<Slider>();
        var display = row.transform.Find("VariableDisplay")?.GetComponent<TMP_Text>();
        if (slider == null) { UnityEngine.Object.Destroy(row); return; }
        // Drops the template's listeners before BindSlider adds the only one.
        slider.onValueChanged = new Slider.SliderEvent();
        var step = ConfigValues.GetSliderStep(
            entry.SettingType, min, max, ModSettingsOrder.GetSliderStep(entry));
        var stepCount = ConfigValues.GetSliderStepCount(min, max, step);
        slider.minValue = 0;
        slider.maxValue = stepCount;
        slider.wholeNumbers = true;
        // Set without notify so that showing the current value does not write it back to the
        // config.
        slider.SetValueWithoutNotify(ConfigValues.GetSliderStepIndex(
            entry.BoxedValue, min, max, step, stepCount));
        BindSlider(slider, display!, entry, min, max, step, stepCount);
        SetTitle(row, entry);
        NativeUi.SetText(display, ConfigValues.FormatValue(entry.BoxedValue));
        // Setting slider.value raises onValueChanged, so keyboard or pad adjustment goes through
        // the same listener as dragging.
        AddSelectables(direction => slider.value = Mathf.Clamp(
            slider.value + direction, slider.minValue, slider.maxValue), slider);
    }

    /// <summary>
    /// A click hands the entry, button and status label to KeybindCapture. The status label shows
    /// the current key and the button shows the entry's name.
    /// </summary>
    private void CreateKeybind(ConfigEntryBase entry, int index)
    {
        var row = New(_keybind, index);
        var button = row.transform
            .Find("LobbyButton_Underline")?.GetComponent<Button>();
        var label = button?.GetComponentInChildren<TMP_Text>(true);
        var status = row.transform.Find("statusLabel")?.GetComponent<TMP_Text>();
        if (button == null || label == null || status == null) { UnityEngine.Object.Destroy(row); return; }
        var name = SplitName(LocalizationApi.GetConfigDisplayName(entry));
        Bind(button, () => _capture.Begin(entry, button, status));
        NativeUi.SetText(label, name);
        NativeUi.SetText(status, KeybindCapture.Format(entry.BoxedValue, status));
        AddSelectables(null, button);
    }

    /// <summary>
    /// Capture is cancelled and text committed before resetting, so neither writes over the reset
    /// values. Nothing is rebuilt if TryReset reports failure.
    /// </summary>
    private void CreateReset(ModConfig mod, int index)
    {
        var row = New(_button, index);
        var button = row.transform.Find("LobbyButton_Underline")?.GetComponent<Button>();
        if (button == null) { UnityEngine.Object.Destroy(row); return; }
        Bind(button, () =>
        {
            _capture.Cancel();
            _textEditor.Commit();
            if (!ConfigValues.TryReset(mod.ConfigFile)) return;
            Build(mod);
            // After the rebuild, selects the first control of the last row, which is the new reset
            // button when its row was built.
            NativeUi.Select(LastSelectable?.gameObject);
        });
        AddSelectables(null, button);
    }

    /// <summary>
    /// Reuses the array template kept inactive with its arrows hidden. The row is activated only
    /// once the editor returns an input control, so a failed row is never shown.
    /// </summary>
    private void CreateInput(ConfigEntryBase entry, int index)
    {
        var row = New(_array, index, active: false);
        var candidatePrevious = row.transform.Find("LeftButton");
        var candidateNext = row.transform.Find("RightButton");
        var variable = row.transform.Find("Variable");
        var value = variable?.GetComponent<Button>();
        var display = variable?.GetComponentInChildren<TMP_Text>(true);
        if (variable == null || value == null || display == null) { UnityEngine.Object.Destroy(row); return; }
        candidatePrevious?.gameObject.SetActive(false);
        candidateNext?.gameObject.SetActive(false);
        SetTitle(row, entry);
        var input = _textEditor.Create(entry, value, display);
        if (input == null) { UnityEngine.Object.Destroy(row); return; }
        row.SetActive(true);
        NativeUi.SetText(display, entry.GetSerializedValue() ?? string.Empty);
        AddSelectables(null, input);
    }

    /// <summary>
    /// Headings record no controls, so navigation and EnsureSelectionVisible skip them.
    /// </summary>
    private void CreateHeading(string text, int index)
    {
        var row = New(_heading, index);
        var candidatePrevious = row.transform.Find("LeftButton");
        var candidateNext = row.transform.Find("RightButton");
        var variable = row.transform.Find("Variable");
        if (candidatePrevious != null) candidatePrevious.gameObject.SetActive(false);
        if (candidateNext != null) candidateNext.gameObject.SetActive(false);
        if (variable != null) variable.gameObject.SetActive(false);
        var title = NativeUi.SetRowTitle(row, SplitName(text));
        if (title != null)
        {
            title.fontStyle = FontStyles.Bold;
            title.enableAutoSizing = false;
            // The font grows to 1.5 times its size with a floor of 32; for example, 20 becomes 32
            // and 30 becomes 45.
            title.fontSize = Mathf.Max(32f, title.fontSize * 1.5f);
        }
    }

    /// <summary>
    /// Rows are stacked in 130-unit bands below the top-anchored content. The anchored position is
    /// shifted by the pivot so that the row's centre lands at the band's centre; for example, index
    /// 2 with a 0.5 pivot gives y = -65 - 260 = -325. Every Selectable in the clone is forced
    /// interactable regardless of the template's state.
    /// </summary>
    private GameObject New(GameObject source, int index, bool active = true)
    {
        var row = UnityEngine.Object.Instantiate(source, _content);
        row.name = $"Mod Setting {index.ToString(CultureInfo.InvariantCulture)}";
        NativeUi.DisableNativeScripts(row);
        foreach (var selectable in row.GetComponentsInChildren<Selectable>(true))
            if (selectable != null) selectable.interactable = true;
        if (active) row.SetActive(true);
        var rowRect = row.GetComponent<RectTransform>();
        if (rowRect != null)
        {
            var templateRect = _button.GetComponent<RectTransform>();
            float templateWidth = templateRect?.rect.width ?? rowRect.rect.width;
            if (source == _keybind)
                rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, 130f);
            var x = templateWidth * 0.5f + (rowRect.pivot.x - 0.5f) * rowRect.rect.width;
            var top = -65f - index * 130f + (rowRect.pivot.y - 0.5f) * rowRect.rect.height;
            rowRect.anchoredPosition = new Vector2(x, top);
        }
        _rows.Add(row);
        return row;
    }

    /// <summary>
    /// Stretches the content across the width, anchored at the top, with a height of rowCount × 130
    /// to match New's spacing. A normalized position of 1 returns the scroll to the top.
    /// </summary>
    private void SetContentSize(int rowCount)
    {
        var content = _content.GetComponent<RectTransform>();
        if (content == null) return;
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = new Vector2(0f, rowCount * 130f);
        var scroll = _content.GetComponentInParent<ScrollRect>();
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Walks up from the row's first control to the direct child of content, then derives the row's
    /// top from its centre. If the row sits above the view, its top is aligned to the top; if
    /// below, its bottom is aligned to the bottom. For example, with a 500 viewport at 0 and a
    /// bottom edge of 650, the position becomes 150.
    /// </summary>
    private void ScrollToRow(int selectableRow)
    {
        var scroll = _content.GetComponentInParent<ScrollRect>();
        var content = _content.GetComponent<RectTransform>();
        var viewport = scroll?.viewport;
        if (scroll == null || content == null || viewport == null) return;
        var selectable = _rowSelectables[selectableRow][0];
        var row = selectable?.transform;
        while (row != null && row.parent != _content) row = row.parent;
        var rect = row?.GetComponent<RectTransform>();
        if (rect == null) return;
        var top = -rect.anchoredPosition.y - rect.rect.height * 0.5f;
        var bottom = top + rect.rect.height;
        var position = content.anchoredPosition.y;
        var height = viewport.rect.height;
        if (top < position) position = top;
        else if (bottom > position + height) position = bottom - height;
        var maximum = Mathf.Max(0f, content.rect.height - height);
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(position, 0f, maximum));
    }

    /// <summary>
    /// Enum members come in Enum.GetValues order. Without an enum or an acceptable list the result
    /// is empty, which makes CreateArray drop the row.
    /// </summary>
    private static List<object?> GetValues(ConfigEntryBase entry)
    {
        if (entry.SettingType.IsEnum) return Enum.GetValues(entry.SettingType).Cast<object?>().ToList();
        return ConfigValues.TryGetAcceptableValues(entry.Description?.AcceptableValues, out var values)
            ? values!.ToList() : [];
    }

    /// <summary>
    /// Uses object.Equals, so a value matches only if its boxed type and value match; falls back to
    /// the first item.
    /// </summary>
    private static int FindValue(IReadOnlyList<object?> values, object? current)
    {
        for (var index = 0; index < values.Count; index++)
            if (Equals(values[index], current)) return index;
        return 0;
    }

    /// <summary>
    /// Ignores the result of TrySetValue; callers redraw from BoxedValue instead.
    /// </summary>
    private void Set(ConfigEntryBase entry, object value) => ConfigValues.TrySetValue(entry, value);

    /// <summary>
    /// Up and down lead to the first control of the neighbouring rows, with the category above the
    /// first row and back below the last. Rows with a horizontal handler get no left or right
    /// links, which leaves those keys to MoveHorizontal. In other rows, left leads to the category
    /// and right to the next control in the same row. Category's right and back's up and left point
    /// into the list, and they become null when there are no rows.
    /// </summary>
    public void ConnectNavigation(Selectable? category, Selectable? back)
    {
        _category = category; _back = back;
        var first = FirstSelectable; var last = LastSelectable;
        if (category != null)
        {
            var old = category.navigation;
            NativeUi.SetNavigation(category, old.selectOnUp, old.selectOnDown, old.selectOnLeft, first);
        }
        for (var row = 0; row < _rowSelectables.Count; row++)
        {
            var selectables = _rowSelectables[row];
            var up = row > 0 ? _rowSelectables[row - 1][0] : category;
            var down = row + 1 < _rowSelectables.Count ? _rowSelectables[row + 1][0] : back;
            var adjust = _horizontal[row] != null;
            for (var index = 0; index < selectables.Count; index++)
                NativeUi.SetNavigation(selectables[index], up, down,
                    adjust ? null : category,
                    adjust || index + 1 >= selectables.Count ? null : selectables[index + 1]);
        }
        if (back != null)
        {
            var old = back.navigation;
            NativeUi.SetNavigation(back, last, old.selectOnDown, last, old.selectOnRight);
        }
    }

    private Selectable? FirstSelectable => _rowSelectables.Count > 0 ? _rowSelectables[0][0] : null;
    public Selectable? LastControl => LastSelectable;
    private Selectable? LastSelectable => _rowSelectables.Count > 0
        ? _rowSelectables[_rowSelectables.Count - 1][0] : null;

    /// <summary>
    /// Nulls are removed, so a list may end up empty; WireRows later removes it together with its
    /// handler.
    /// </summary>
    private void AddSelectables(Action<int>? horizontal, params Selectable?[] selectables)
    {
        _rowSelectables.Add(selectables.Where(selectable => selectable != null).ToList()!);
        _horizontal.Add(horizontal);
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not shift indices that are still to be checked.
    /// </summary>
    private void WireRows()
    {
        for (var index = _rowSelectables.Count - 1; index >= 0; index--)
            if (_rowSelectables[index].Count == 0)
            {
                _rowSelectables.RemoveAt(index);
                _horizontal.RemoveAt(index);
            }
    }

    /// <summary>
    /// Replaces the event so the template's own listeners are dropped. Il2CppInterop's
    /// DelegateSupport converts the managed delegate into a UnityAction.
    /// </summary>
    private void Bind(Button button, Action action)
    {
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action));
    }

    /// <summary>
    /// raw is a step index. After the write, the slider snaps to the index of the value actually
    /// stored, so a rejected or adjusted value moves the handle back.
    /// </summary>
    private void BindSlider(Slider slider, TMP_Text value, ConfigEntryBase entry,
                            double min, double max, double step, float stepCount)
    {
        slider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<float>>(
            new Action<float>(raw =>
            {
                var actual = ConfigValues.ConvertSliderValue(raw, min, max, step, stepCount, entry.SettingType);
                ConfigValues.TrySetValue(entry, actual);
                slider.SetValueWithoutNotify(ConfigValues.GetSliderStepIndex(
                    entry.BoxedValue, min, max, step, stepCount));
                NativeUi.SetText(value, ConfigValues.FormatValue(entry.BoxedValue));
            })));
    }

    private static void SetButtonText(Button button, string text)
        => NativeUi.SetText(button?.gameObject, text);
    private static void SetTitle(GameObject row, ConfigEntryBase entry)
        => NativeUi.SetRowTitle(row, SplitName(LocalizationApi.GetConfigDisplayName(entry)));

    /// <summary>
    /// Prefers a localized display value and otherwise falls back to the formatted raw value.
    /// </summary>
    private static string GetValueText(ConfigEntryBase entry, object? value)
    {
        return LocalizationApi.TryGetConfigDisplayValue(entry, value, out var displayValue)
            ? displayValue!
            : ConfigValues.FormatValue(value);
    }
    /// <summary>
    /// Turns underscores and hyphens into spaces and splits camel case while keeping acronyms
    /// together. For example, "maxHTTPRetries_count" becomes "max HTTP Retries count". Null or
    /// whitespace is returned unchanged.
    /// </summary>
    private static string SplitName(string? text) => string.IsNullOrWhiteSpace(text) ? text! :
        System.Text.RegularExpressions.Regex.Replace(
            text.Replace('_', ' ').Replace('-', ' '),
            "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    private static string I18n(string key, params object[] args) => global::ModSettingsMenu.Localization.I18n.Text(key, args);
}
