/*
 * Builds a mod settings view inside the game's settings window by cloning native controls, which
 * it reads from private UISettings fields through reflection. Create clones them once and throws
 * InvalidOperationException when a needed piece is missing. Show records which native content,
 * tabs and buttons were active, hides them, builds one tab per loaded mod config and shows the
 * selected mod's rows. A tab toggle calls SelectMod, which marks that tab, hands the mod to
 * ConfigRows and scrolls the tab strip to it. Close puts the recorded native states back, and
 * Destroy also removes every clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ModSettingsMenu.Configuration;
using SunkenlandLocalizationAPI.Api;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSettingsMenu.Runtime;

internal sealed class ModSettingsPanel
{
    /// <summary>
    /// Private UISettings field names of the native tab toggles. Their order sets the order of
    /// _nativeTabs, which CopyTabLayout and GetTabStep use for positions and RestoreNative pairs
    /// with _tabStates by index.
    /// </summary>
    private static readonly string[] ToggleFields =
    [
        "togglePanelGeneral", "togglePanelKeybinding", "togglePanelGraphics", "togglePanelAudio", "togglePanelControllers"
    ];

    private readonly UISettings _settings;
    private readonly GameObject _panel;
    /// <summary>
    /// The native general tab toggle. It is cloned for each mod tab and is the size reference in
    /// ResizeTabContent.
    /// </summary>
    private readonly GameObject _tabTemplate;
    private readonly GameObject _tabScrollObject;
    private readonly ScrollRect _tabScroll;
    private readonly RectTransform _tabContent;
    /// <summary>
    /// _tabs, _tabLabels and _tabNames are filled together in BuildTabs and cleared together in
    /// ClearTabs, so index i in each of them and in _mods refers to the same mod.
    /// </summary>
    private readonly List<GameObject> _tabs = [];
    private readonly List<TMP_Text[]> _tabLabels = [];
    private readonly List<string> _tabNames = [];
    private readonly GameObject _nativeContent;
    /// <summary>
    /// Holds null where a toggle field could not be read, so that indexes still line up with
    /// ToggleFields.
    /// </summary>
    private readonly List<GameObject> _nativeTabs;
    /// <summary>
    /// _resetButton and _closeButton are the native buttons hidden while this panel shows.
    /// _modResetButton and _modCloseButton are their clones, shown in their place.
    /// </summary>
    private readonly Button _resetButton;
    private readonly Button _closeButton;
    private readonly Button _modResetButton;
    private readonly Button _modCloseButton;
    private readonly ConfigRows _rows;
    private readonly KeybindCapture _keybindCapture;
    private IReadOnlyList<ModConfig> _mods = Array.Empty<ModConfig>();
    private string? _selectedGuid;
    /// <summary>
    /// True while a snapshot of native states is held. It keeps a second Show from recording the
    /// already hidden states.
    /// </summary>
    private bool _savedNativeState;
    private bool _contentState, _resetState, _closeState;
    private List<bool> _tabStates = [];

    public bool IsCapturingKeybind => _keybindCapture.IsActive;

    private ModSettingsPanel(UISettings settings, GameObject panel, GameObject tabTemplate, GameObject tabScrollObject,
        ScrollRect tabScroll, RectTransform tabContent, GameObject nativeContent, List<GameObject> nativeTabs, Button resetButton, Button closeButton,
        Button modResetButton, Button modCloseButton, ConfigRows rows, KeybindCapture keybindCapture)
    {
        _settings = settings;
        _panel = panel;
        _tabTemplate = tabTemplate;
        _tabScrollObject = tabScrollObject;
        _tabScroll = tabScroll;
        _tabContent = tabContent;
        _nativeContent = nativeContent;
        _nativeTabs = nativeTabs;
        _resetButton = resetButton;
        _closeButton = closeButton;
        _modResetButton = modResetButton;
        _modCloseButton = modCloseButton;
        _rows = rows;
        _keybindCapture = keybindCapture;
    }

    public static ModSettingsPanel Create(UISettings settings)
    {
        // All native controls are read and checked before anything is instantiated, so a failed
        // check leaves no clone in the scene.
        var template = GetPrivate<GameObject>(settings, "panelKeybinding");
        var mouseSensitivity = GetPrivate<Slider>(settings, "sliderMouseSensitivity");
        var cameraShake = GetPrivate<Toggle>(settings, "toggleCameraShake");
        var language = GetPrivate<TMP_Dropdown>(settings, "dropdownLanguage");
        var nativeTab = GetPrivate<Toggle>(settings, "togglePanelGeneral");
        var nativeReset = GetPrivate<Button>(settings, "btnResetToDefaultSettings");
        var nativeClose = GetPrivate<Button>(settings, "btnClose");
        if (template == null || mouseSensitivity == null || cameraShake == null || language == null || nativeTab == null ||
            nativeReset == null || nativeClose == null)
            throw new InvalidOperationException("UISettings is missing a required native template.");

        // The keybinding panel's parent is the native content container. The clone goes under that
        // container's parent, takes the container's sibling index and copies the container's rect,
        // so it fills the same area.
        var nativeContent = template.transform.parent;
        if (nativeContent == null || nativeContent.parent == null)
            throw new InvalidOperationException("Native keybinding panel is missing its content container.");

        var panel = UnityEngine.Object.Instantiate(template, nativeContent.parent);
        panel.name = "Mod Settings Panel";
        panel.transform.SetSiblingIndex(nativeContent.GetSiblingIndex());
        CopyRectTransform(nativeContent.GetComponent<RectTransform>(), panel.GetComponent<RectTransform>());
        panel.SetActive(false);
        NativeUi.DisableLocalization(panel);
        // The true argument includes inactive children, so keybinding buttons inside hidden
        // sections are disabled too.
        foreach (var binding in panel.GetComponentsInChildren<LocalizedKeybindingButton>(true))
            binding.enabled = false;

        var scrollRects = panel.GetComponentsInChildren<ScrollRect>(true);
        // At least one ScrollRect with content is required. Otherwise the clone is destroyed
        // before throwing.
        if (scrollRects.Length == 0 || scrollRects.Any(item => item.content == null))
        {
            UnityEngine.Object.Destroy(panel);
            throw new InvalidOperationException("Native keybinding panel is missing a scroll content area.");
        }

        foreach (var source in scrollRects)
            NativeUi.ClearLayout(source.content);

        // Only the first ScrollRect carries rows. The parent containers of all later ones are
        // hidden.
        for (var i = 1; i < scrollRects.Length; i++)
        {
            var container = scrollRects[i].transform.parent;
            if (container != null)
                container.gameObject.SetActive(false);
        }

        var scroll = scrollRects[0];
        // The vertical scrollbar is required because CreateTabScroll clones it as the tab strip's
        // horizontal scrollbar.
        var scrollbar = scroll.verticalScrollbar;
        if (scrollbar == null)
        {
            UnityEngine.Object.Destroy(panel);
            throw new InvalidOperationException("Native keybinding scroll is missing a vertical scrollbar.");
        }

        // Makes the scroll's parent fill the panel's width. The scroll's left inset is then
        // matched to its right one.
        StretchWidth(scroll.transform.parent as RectTransform);
        BalanceScrollMargins(scroll.transform as RectTransform);
        scroll.scrollSensitivity = 50f;

        // These clones start inactive. SetupButtons wires them and shows them.
        var resetButton = CloneButton(nativeReset, nativeContent.parent, "Mod Settings Reset Button");
        var closeButton = CloneButton(nativeClose, nativeContent.parent, "Mod Settings Close Button");

        // The mouse sensitivity row, its slider background, the language dropdown's label and the
        // camera shake toggle serve as templates for ConfigRows and ModInfoRow.
        var row = FindRow(mouseSensitivity);
        var sliderBackground = FindTemplate(row, "TitleAndSlider/Slider mouse sensitivity/Background");
        var label = FindTemplate(language.transform, "Label");
        var labelText = label.GetComponent<TMP_Text>();
        if (labelText == null)
        {
            UnityEngine.Object.Destroy(panel);
            throw new InvalidOperationException("Native dropdown label is missing TextMeshProUGUI.");
        }

        var keybindCapture = new KeybindCapture();
        var modInfoRow = new ModInfoRow(scroll.content, row.gameObject, sliderBackground, nativeClose.gameObject, label, labelText);
        var rows = new ConfigRows(scroll.content, row.gameObject, FindGroupHeading(row), cameraShake.gameObject, language.gameObject, keybindCapture, modInfoRow);
        var tabScrollObject = CreateTabScroll(nativeTab.transform.parent, scrollbar, out var tabScroll, out var tabContent);
        // nativeReset and nativeClose become _resetButton and _closeButton, and the clones become
        // _modResetButton and _modCloseButton.
        return new ModSettingsPanel(settings, panel, nativeTab.gameObject, tabScrollObject, tabScroll, tabContent,
            nativeContent.gameObject, GetPrivateToggleGameObjects(settings, ToggleFields), nativeReset, nativeClose, resetButton,
            closeButton, rows, keybindCapture);
    }

    /// <summary>
    /// Tells callers whether a given UISettings instance is the one this panel was built into.
    /// </summary>
    public bool IsHost(UISettings settings) => _settings == settings;

    /// <summary>
    /// SaveNativeState runs before HideNative so that the snapshot holds the states from before
    /// hiding. SelectMod gets the previous selection, which BuildTabs has already replaced with the
    /// first mod's GUID if that mod is gone, or with null if there are no mods.
    /// </summary>
    public void Show()
    {
        SaveNativeState();
        HideNative();
        if (_tabScrollObject != null)
            _tabScrollObject.SetActive(true);
        _panel.SetActive(true);
        BuildTabs();
        SetupButtons();
        SelectMod(_selectedGuid);
    }

    public void CaptureInput()
    {
        // Input is forwarded only while the panel is active and a capture is running.
        if (_panel.activeSelf && _keybindCapture.IsActive)
            _keybindCapture.CaptureInput();
    }

    /// <summary>
    /// Rewrites each tab's labels to the stored name and re-enables the label on the tab root.
    /// Before that it prepares the font, so that CJK glyphs are in the atlas when the text is set.
    /// The loop stops at the shortest of the four lists, so the lists cannot be indexed out of
    /// range when their counts differ.
    /// </summary>
    public void RepairTabLabels()
    {
        if (_panel == null || !_panel.activeSelf)
            return;

        for (var i = 0; i < _tabs.Count && i < _mods.Count && i < _tabLabels.Count && i < _tabNames.Count; i++)
        {
            var tab = _tabs[i];
            if (tab == null)
                continue;

            var name = _tabNames[i];
            var labels = _tabLabels[i];
            PrepareTabFont(labels, name);
            var primary = tab.GetComponent<TMP_Text>();
            for (var j = 0; j < labels.Length; j++)
            {
                var label = labels[j];
                if (label == null)
                    continue;

                if (!string.Equals(label.text, name, StringComparison.Ordinal))
                    label.text = name;
                if (label == primary)
                    label.enabled = true;
            }
        }
    }

    /// <summary>
    /// Does the same rebuild as Show without touching the native snapshot. It does nothing while
    /// the panel is hidden.
    /// </summary>
    public void Refresh()
    {
        if (!_panel.activeSelf)
            return;
        BuildTabs();
        SetupButtons();
        SelectMod(_selectedGuid);
    }

    public void CancelKeybind()
    {
        _keybindCapture.Cancel();
    }

    /// <summary>
    /// Cancels any keybind capture first. RestoreNative acts only when a snapshot exists, so a
    /// Close without a prior Show leaves the native UI as it is.
    /// </summary>
    public void Close()
    {
        _keybindCapture.Cancel();
        if (_panel != null)
            _panel.SetActive(false);
        if (_tabScrollObject != null)
            _tabScrollObject.SetActive(false);
        ClearTabs();
        RestoreNative();
    }

    /// <summary>
    /// Calls Close first so the native UI is restored before the clones are destroyed.
    /// </summary>
    public void Destroy()
    {
        Close();
        if (_panel != null)
            UnityEngine.Object.Destroy(_panel);
        if (_tabScrollObject != null)
            UnityEngine.Object.Destroy(_tabScrollObject);
        if (_modResetButton != null)
            UnityEngine.Object.Destroy(_modResetButton.gameObject);
        if (_modCloseButton != null)
            UnityEngine.Object.Destroy(_modCloseButton.gameObject);
    }

    private void BuildTabs()
    {
        ClearTabs();
        // Configs are reloaded on each build. If the selected GUID no longer matches any mod
        // (case-insensitive), the selection falls back to the first mod, or to null when the list
        // is empty.
        _mods = ModConfigs.Load();
        if (_mods.All(mod => !string.Equals(mod.Info.Metadata.GUID, _selectedGuid, StringComparison.OrdinalIgnoreCase)))
            _selectedGuid = _mods.FirstOrDefault()?.Info.Metadata.GUID;

        for (var i = 0; i < _mods.Count; i++)
        {
            var mod = _mods[i];
            var tabObject = UnityEngine.Object.Instantiate(_tabTemplate, _tabContent);
            tabObject.name = "Mod Settings Tab - " + mod.Info.Metadata.GUID;
            // The clone stays inactive while localization is disabled and its layout is copied,
            // and is only then activated.
            tabObject.SetActive(false);
            NativeUi.DisableLocalization(tabObject);

            var tab = tabObject.GetComponent<Toggle>();
            if (tab == null)
            {
                UnityEngine.Object.Destroy(tabObject);
                throw new InvalidOperationException("Cloned mod settings tab is missing Toggle.");
            }

            CopyTabLayout(tabObject, i);
            // Detached from the native ToggleGroup so the native tabs do not switch it off.
            // Selection is driven by SelectMod instead.
            tab.group = null;
            // GUID and name are per-iteration locals, so each listener captures its own mod.
            var guid = mod.Info.Metadata.GUID;
            var name = GetModName(mod);
            var labels = tabObject.GetComponentsInChildren<TMP_Text>(true);
            tabObject.SetActive(true);
            PrepareTabFont(labels, name);
            NativeUi.SetText(tabObject, name);
            // A fresh event drops listeners copied from the template. Switching a tab on selects
            // its mod. Switching off the already selected tab forces it back on, so clicking the
            // active tab keeps it selected.
            tab.onValueChanged = new Toggle.ToggleEvent();
            tab.onValueChanged.AddListener(isOn =>
            {
                if (isOn)
                    SelectMod(guid);
                else if (string.Equals(_selectedGuid, guid, StringComparison.OrdinalIgnoreCase))
                    SetTabVisual(tab, true);
            });
            // Starts unselected. SelectMod later marks the selected tab.
            SetTabVisual(tab, false);
            _tabs.Add(tabObject);
            _tabLabels.Add(labels);
            _tabNames.Add(name);
        }
        ResizeTabContent();
    }

    /// <summary>
    /// Marks only the tab whose GUID matches, without firing listeners. A null or unknown GUID
    /// gives no matching mod: null is passed to _rows.Build, the reset button is disabled and the
    /// tab strip does not scroll.
    /// </summary>
    private void SelectMod(string? guid)
    {
        _selectedGuid = guid;
        for (var i = 0; i < _tabs.Count; i++)
        {
            var tab = _tabs[i].GetComponent<Toggle>();
            if (tab != null)
                SetTabVisual(tab, string.Equals(_mods[i].Info.Metadata.GUID, guid, StringComparison.OrdinalIgnoreCase));
        }

        var mod = _mods.FirstOrDefault(item => string.Equals(item.Info.Metadata.GUID, guid, StringComparison.OrdinalIgnoreCase));
        _rows.Build(mod);
        if (_modResetButton != null)
            _modResetButton.interactable = mod != null;

        for (var i = 0; i < _mods.Count; i++)
        {
            // Matches by reference, so the index found is the position of this exact config in
            // _mods and in _tabs.
            if (!ReferenceEquals(_mods[i], mod))
                continue;
            ScrollToTab(i);
            break;
        }
    }

    /// <summary>
    /// Records each native object's own active flag, with false for missing objects. The flag set
    /// at the end makes later calls no-ops until RestoreNative clears it.
    /// </summary>
    private void SaveNativeState()
    {
        if (_savedNativeState)
            return;
        _contentState = _nativeContent != null && _nativeContent.activeSelf;
        _tabStates = _nativeTabs.Select(tab => tab != null && tab.activeSelf).ToList();
        _resetState = _resetButton != null && _resetButton.gameObject.activeSelf;
        _closeState = _closeButton != null && _closeButton.gameObject.activeSelf;
        _savedNativeState = true;
    }

    private void HideNative()
    {
        if (_nativeContent != null)
            _nativeContent.SetActive(false);
        foreach (var tab in _nativeTabs)
        {
            if (tab != null)
                tab.SetActive(false);
        }
        if (_resetButton != null)
            _resetButton.gameObject.SetActive(false);
        if (_closeButton != null)
            _closeButton.gameObject.SetActive(false);
    }

    private void RestoreNative()
    {
        if (!_savedNativeState)
            return;
        if (_nativeContent != null)
            _nativeContent.SetActive(_contentState);
        // Uses the same indexes as _tabStates, which SaveNativeState built from this list.
        for (var i = 0; i < _nativeTabs.Count; i++)
        {
            if (_nativeTabs[i] != null)
                _nativeTabs[i].SetActive(_tabStates[i]);
        }
        if (_resetButton != null)
            _resetButton.gameObject.SetActive(_resetState);
        if (_closeButton != null)
            _closeButton.gameObject.SetActive(_closeState);
        // The mod buttons are hidden here because SetupButtons activates them each time the panel
        // is shown.
        if (_modResetButton != null)
            _modResetButton.gameObject.SetActive(false);
        if (_modCloseButton != null)
            _modCloseButton.gameObject.SetActive(false);
        _savedNativeState = false;
    }

    /// <summary>
    /// Each button is moved to last sibling so it draws above the panel. Its onClick is replaced on
    /// each call, so repeated Show or Refresh calls do not stack listeners. Close goes through the
    /// host UISettings.
    /// </summary>
    private void SetupButtons()
    {
        if (_modResetButton != null)
        {
            _modResetButton.gameObject.SetActive(true);
            _modResetButton.transform.SetAsLastSibling();
            _modResetButton.onClick = new Button.ButtonClickedEvent();
            _modResetButton.onClick.AddListener(ResetSelectedMod);
        }
        if (_modCloseButton != null)
        {
            _modCloseButton.gameObject.SetActive(true);
            _modCloseButton.transform.SetAsLastSibling();
            _modCloseButton.onClick = new Button.ButtonClickedEvent();
            _modCloseButton.onClick.AddListener(_settings.Close);
        }
    }

    private void ResetSelectedMod()
    {
        // When nothing is selected, null is passed to _rows.Reset.
        var mod = _mods.FirstOrDefault(item => string.Equals(item.Info.Metadata.GUID, _selectedGuid, StringComparison.OrdinalIgnoreCase));
        _rows.Reset(mod);
    }

    private void ClearTabs()
    {
        foreach (var tab in _tabs)
        {
            if (tab != null)
                UnityEngine.Object.Destroy(tab);
        }
        _tabs.Clear();
        _tabLabels.Clear();
        _tabNames.Clear();
    }

    /// <summary>
    /// A tab within the native count copies that native tab's rect. A later tab copies the last
    /// native tab and moves right by one step per extra tab. With 5 native tabs, index 6 copies tab
    /// 4 and shifts 2 steps.
    /// </summary>
    private void CopyTabLayout(GameObject tabObject, int index)
    {
        var sourceTab = _nativeTabs[Mathf.Min(index, _nativeTabs.Count - 1)].GetComponent<RectTransform>();
        var tabRect = tabObject.GetComponent<RectTransform>();
        if (sourceTab == null)
            return;
        CopyRectTransform(sourceTab, tabRect);
        if (index >= _nativeTabs.Count)
        {
            var step = GetTabStep(sourceTab);
            tabRect.anchoredPosition += new Vector2(step * (index - _nativeTabs.Count + 1), 0f);
        }
    }

    private void ResizeTabContent()
    {
        if (_tabContent == null || _tabScroll == null || _tabScroll.viewport == null)
            return;
        var source = _tabTemplate.GetComponent<RectTransform>();
        if (source == null)
            return;

        var step = GetTabStep(source);
        // The width spans from the template's x through the last tab's pivot, plus the part of a
        // tab right of its pivot and 20 of padding. With x 100, step 150, 3 tabs, tab width 140
        // and pivot 0.5, that is 100 + 300 + 70 + 20 = 490.
        var width = source.anchoredPosition.x + step * Mathf.Max(0, _tabs.Count - 1) + source.rect.width * (1f - source.pivot.x) + 20f;
        // The content is never narrower than the viewport, and the strip is reset to its left end.
        _tabContent.sizeDelta = new Vector2(Mathf.Max(_tabScroll.viewport.rect.width, width), 0f);
        _tabScroll.horizontalNormalizedPosition = 0f;
    }

    private void ScrollToTab(int index)
    {
        if (index < 0 || index >= _tabs.Count || _tabScroll == null || _tabScroll.viewport == null || _tabContent == null)
            return;

        var viewportWidth = _tabScroll.viewport.rect.width;
        // maxX is how far the content can scroll. When it is zero or less, everything fits and the
        // strip stays at the left.
        var maxX = _tabContent.rect.width - viewportWidth;
        if (maxX <= 0f)
        {
            _tabScroll.horizontalNormalizedPosition = 0f;
            return;
        }

        var tab = _tabs[index].GetComponent<RectTransform>();
        if (tab == null)
            return;

        // Aims to center the tab in the viewport, normalized by maxX and clamped. With content
        // 1000, viewport 600 and the tab at 500: maxX is 400, target is 200 and the position is
        // 0.5.
        var target = tab.anchoredPosition.x - viewportWidth * 0.5f;
        _tabScroll.horizontalNormalizedPosition = Mathf.Clamp01(target / maxX);
    }

    /// <summary>
    /// Uses the x distance between the first two native tabs. It falls back to the source width
    /// when there are fewer than two tabs, when one is missing, or when the distance is not
    /// positive.
    /// </summary>
    private float GetTabStep(RectTransform source)
    {
        if (_nativeTabs.Count > 1)
        {
            var first = _nativeTabs[0]?.GetComponent<RectTransform>();
            var second = _nativeTabs[1]?.GetComponent<RectTransform>();
            var measured = first == null || second == null ? 0f : second.anchoredPosition.x - first.anchoredPosition.x;
            if (measured > 0f)
                return measured;
        }

        return source.rect.width;
    }

    private static void SetTabVisual(Toggle tab, bool isOn)
    {
        // Without notify, so setting the visual cannot re-enter the tab listener. The label on the
        // tab root is kept enabled.
        tab.SetIsOnWithoutNotify(isOn);
        var label = tab.GetComponent<TMP_Text>();
        if (label != null)
            label.enabled = true;
    }

    /// <summary>
    /// Acts only for Simplified Chinese, Japanese and Korean; every other language returns at once.
    /// It first searches the labels' fonts and their fallback tables, then all loaded
    /// TMP_FontAssets. A match is used only if it is dynamic and has a source file: the text's
    /// characters are added to its atlas, and the font is set on every label.
    /// </summary>
    private static void PrepareTabFont(TMP_Text[] labels, string text)
    {
        string? fontName = LocalizationApi.CurrentLanguage switch
        {
            "zh-Hans" => "NotoSansSC-Regular SDF",
            "ja" => "NotoSansJP-Regular SDF",
            "ko" => "NotoSansKR-Regular SDF",
            _ => null
        };
        if (fontName == null || labels == null)
            return;

        TMP_FontAsset? font = null;
        foreach (var label in labels)
        {
            if (label == null || label.font == null)
                continue;
            font = FindFont(label.font, fontName);
            if (font != null)
                break;
            var table = label.font.fallbackFontAssetTable;
            if (table != null)
            {
                foreach (var item in table)
                {
                    font = FindFont(item, fontName);
                    if (font != null)
                        break;
                }
                if (font != null)
                    break;
            }
        }

        if (font == null)
            font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(item => FindFont(item, fontName) != null);
        if (font == null || font.atlasPopulationMode != AtlasPopulationMode.Dynamic || font.sourceFontFile == null)
            return;

        font.TryAddCharacters(text, out _, false);
        for (var i = 0; i < labels.Length; i++)
        {
            var label = labels[i];
            if (label != null && label.font != font)
                label.font = font;
        }
    }

    /// <summary>
    /// Matches the exact name, or the name followed by "(" or a space, ignoring case. For example,
    /// "NotoSansJP-Regular SDF (Clone)" matches. A null font returns null.
    /// </summary>
    private static TMP_FontAsset? FindFont(TMP_FontAsset font, string fontName)
    {
        if (font == null)
            return null;
        return string.Equals(font.name, fontName, StringComparison.Ordinal) ||
               font.name.StartsWith(fontName + "(", StringComparison.OrdinalIgnoreCase) ||
               font.name.StartsWith(fontName + " ", StringComparison.OrdinalIgnoreCase)
            ? font
            : null;
    }

    /// <summary>
    /// Copies anchors, pivot, size, position, scale and rotation. Does nothing if either side is
    /// null.
    /// </summary>
    private static void CopyRectTransform(RectTransform source, RectTransform target)
    {
        if (source == null || target == null)
            return;
        target.anchorMin = source.anchorMin;
        target.anchorMax = source.anchorMax;
        target.pivot = source.pivot;
        target.sizeDelta = source.sizeDelta;
        target.anchoredPosition = source.anchoredPosition;
        target.localScale = source.localScale;
        target.localRotation = source.localRotation;
    }

    /// <summary>
    /// Anchors the rect across its parent's full width with zero horizontal offsets, and keeps its
    /// vertical anchors and offsets.
    /// </summary>
    private static void StretchWidth(RectTransform? rect)
    {
        if (rect == null)
            return;
        rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
        rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
        rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
        rect.offsetMax = new Vector2(0f, rect.offsetMax.y);
        rect.localScale = Vector3.one;
    }

    private static void BalanceScrollMargins(RectTransform? rect)
    {
        if (rect == null)
            return;
        // Copies the right inset to the left. An offsetMax.x of -12 gives a left offset of 12, and
        // a positive value gives 0.
        var margin = Mathf.Max(0f, -rect.offsetMax.x);
        rect.offsetMin = new Vector2(margin, rect.offsetMin.y);
    }

    /// <summary>
    /// Places a new scroll object just after the native tab group with the same rect. Its clear
    /// image takes raycasts, so dragging empty space still scrolls. The viewport keeps a 20 bottom
    /// inset for the scrollbar. The content is anchored left and stretches vertically, and
    /// ResizeTabContent sets its width later. The object starts inactive and Show activates it.
    /// </summary>
    private static GameObject CreateTabScroll(Transform? tabGroup, Scrollbar scrollbarTemplate, out ScrollRect scroll, out RectTransform content)
    {
        if (tabGroup == null || tabGroup.parent == null)
            throw new InvalidOperationException("Native tab group is missing its parent.");

        var tabScrollObject = new GameObject("Mod Settings Tab Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        tabScrollObject.transform.SetParent(tabGroup.parent, false);
        CopyRectTransform(tabGroup.GetComponent<RectTransform>(), tabScrollObject.GetComponent<RectTransform>());
        tabScrollObject.transform.SetSiblingIndex(tabGroup.GetSiblingIndex() + 1);

        var image = tabScrollObject.GetComponent<Image>();
        image.color = Color.clear;
        image.raycastTarget = true;

        var viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        viewportObject.transform.SetParent(tabScrollObject.transform, false);
        var viewport = viewportObject.GetComponent<RectTransform>();
        NativeUi.Stretch(viewport);
        viewport.offsetMin = new Vector2(0, 20);

        var contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(viewportObject.transform, false);
        content = contentObject.GetComponent<RectTransform>();
        content.anchorMin = new Vector2(0f, 0f);
        content.anchorMax = new Vector2(0f, 1f);
        content.pivot = new Vector2(0f, 0.5f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;

        scroll = tabScrollObject.GetComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = true;
        scroll.vertical = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = true;
        scroll.scrollSensitivity = 30f;
        var scrollbar = CloneHorizontalScrollbar(scrollbarTemplate, tabScrollObject.transform);
        scroll.horizontalScrollbar = scrollbar;
        scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.horizontalScrollbarSpacing = 0f;
        tabScrollObject.SetActive(false);
        return tabScrollObject;
    }

    private static Scrollbar CloneHorizontalScrollbar(Scrollbar source, Transform parent)
    {
        var scrollbarObject = UnityEngine.Object.Instantiate(source.gameObject, parent);
        scrollbarObject.name = "Horizontal Scrollbar";
        var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        if (scrollbar == null)
        {
            UnityEngine.Object.Destroy(scrollbarObject);
            throw new InvalidOperationException("Cloned native scrollbar is missing Scrollbar.");
        }

        // A fresh event drops listeners copied from the native scrollbar. The rect is then pinned
        // to the bottom edge, 40 narrower than the parent, 14 tall and raised by 3.
        scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
        scrollbar.SetDirection(Scrollbar.Direction.LeftToRight, true);
        var rect = scrollbarObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(-40f, 14f);
        rect.anchoredPosition = new Vector2(0f, 3f);
        return scrollbar;
    }

    /// <summary>
    /// The clone keeps the source's rect and starts inactive. A clone without a Button is destroyed
    /// before throwing.
    /// </summary>
    private static Button CloneButton(Button source, Transform parent, string name)
    {
        var buttonObject = UnityEngine.Object.Instantiate(source.gameObject, parent);
        buttonObject.name = name;
        CopyRectTransform(source.GetComponent<RectTransform>(), buttonObject.GetComponent<RectTransform>());
        buttonObject.SetActive(false);
        var button = buttonObject.GetComponent<Button>();
        if (button == null)
        {
            UnityEngine.Object.Destroy(buttonObject);
            throw new InvalidOperationException("Cloned native settings button is missing Button.");
        }
        return button;
    }

    private static Transform FindRow(Slider slider)
    {
        // Starts at the slider itself and climbs to the first ancestor with a direct child named
        // ValueBackground.
        for (var parent = slider.transform; parent != null; parent = parent.parent)
        {
            if (parent.Find("ValueBackground") != null)
                return parent;
        }
        throw new InvalidOperationException("Native slider row is missing ValueBackground.");
    }

    private static GameObject FindTemplate(Transform? root, string path)
    {
        // The path is relative to root. A null root or a missing path throws.
        var found = root == null ? null : root.Find(path);
        if (found == null)
            throw new InvalidOperationException("Native settings resource path is missing: " + path);
        return found.gameObject;
    }

    private static GameObject FindGroupHeading(Transform row)
    {
        // Returns the first sibling of the row that has a TMP_Text.
        var parent = row.parent;
        if (parent != null)
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child != row && child.GetComponent<TMP_Text>() != null)
                    return child.gameObject;
            }
        }
        throw new InvalidOperationException("Native settings group is missing its heading.");
    }

    /// <summary>
    /// Null entries for missing fields are kept so that indexes match the names.
    /// </summary>
    private static List<GameObject> GetPrivateToggleGameObjects(UISettings settings, IEnumerable<string> names) =>
        names.Select(name => GetPrivate<Toggle>(settings, name)?.gameObject).ToList();

    /// <summary>
    /// Returns null when the field does not exist or its value is not a T.
    /// </summary>
    private static T? GetPrivate<T>(UISettings settings, string name) where T : class
    {
        var field = AccessTools.Field(typeof(UISettings), name);
        return field?.GetValue(settings) as T;
    }

    private static string GetModName(ModConfig mod)
    {
        // Uses the registration's name unless it is missing or blank, and otherwise the metadata
        // name.
        var name = mod.Registration?.GetName();
        return !string.IsNullOrWhiteSpace(name) ? name! : mod.Info.Metadata.Name;
    }
}
