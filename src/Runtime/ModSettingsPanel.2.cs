/*
 * Builds a mod settings screen by cloning the game's native settings menu, switching off its
 * native scripts and turning its General page into a scrolling list of rows. Create must run
 * first: it finds the row templates, the nine category buttons, the link buttons and the extra
 * labels, then hands the row templates to ConfigRows. Prepare reloads the mod list and rebuilds
 * the category buttons and rows. Show, the per-frame Update and Hide then drive the screen.
 * Category selection is held as a GUID string that is matched case-insensitively; the page index
 * decides which slice of the mod list the nine buttons show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ModSettingsMenu.Api;
using ModSettingsMenu.Configuration;
using ModSettingsMenu.Localization;
using TMPro;

namespace ModSettingsMenu.Runtime;

internal sealed class ModSettingsPanel
{
    /// <summary>
    /// Number of category buttons. Paging takes one slot for "previous" and one for "next" whenever
    /// those pages exist, so a page shows seven to nine mods.
    /// </summary>
    private const int CategoryCapacity = 9;
    private readonly GameObject _panel, _backObject, _nexusObject, _thunderstoreObject, _general;
    private readonly TMP_Text _title, _version, _author, _description;
    private readonly List<Button> _categories;
    private readonly Transform _centre;
    private readonly ConfigRows _rows;
    private readonly KeybindCapture _capture;
    private readonly string _menuTextKey;
    /// <summary>
    /// Runs parallel to _categories, so slot i holds the GUID shown by button i. Page-turn buttons
    /// and hidden slots hold null, and FollowCategory and SelectedCategory use that to skip them.
    /// </summary>
    private readonly string[] _categoryGuids = new string[CategoryCapacity];
    private IReadOnlyList<ModConfig> _mods = Array.Empty<ModConfig>();
    private string? _selectedGuid;
    private int _page;

    private ModSettingsPanel(GameObject panel, GameObject backObject, TMP_Text title, TMP_Text version,
        TMP_Text author, TMP_Text description, GameObject nexusObject, GameObject thunderstoreObject,
        List<Button> categories, Transform centre, GameObject general, ConfigRows rows,
        KeybindCapture capture, string menuTextKey)
    {
        _panel=panel;_backObject=backObject;_title=title;_version=version;_author=author;
        _description=description;_nexusObject=nexusObject;_thunderstoreObject=thunderstoreObject;
        _categories=categories;_centre=centre;_general=general;_rows=rows;_capture=capture;_menuTextKey=menuTextKey;
    }

    public bool IsOpen => _panel != null && _panel.activeSelf;
    public bool IsAlive => _panel != null;
    public bool IsCapturingKeybind => _capture.IsActive;
    public bool IsEditingText => _rows.IsEditingText;

    /// <summary>
    /// Validates its inputs, clones the source menu under parent and rebuilds the clone in place.
    /// Several failure paths destroy the clone before throwing, so the caller gets either a working
    /// panel or an exception. pauseMenu only chooses which localized title key is used.
    /// </summary>
    public static ModSettingsPanel Create(SettingsMenu source, Transform parent, Action close, bool pauseMenu = false)
    {
        if (source == null || parent == null || close == null) throw new ArgumentNullException();
        if (!UseNative(source)) throw new InvalidOperationException("Native settings menu failed.");
        GameObject panel = UnityEngine.Object.Instantiate(source.gameObject, parent); panel.name = "ModSettingsMenu"; panel.SetActive(false);
        DisableNativeBehaviour(panel);
        Transform contents = NativeUi.Require(panel.transform, "SettingsMenuContents"), right = NativeUi.Require(contents, "Right"), left = NativeUi.Require(contents, "Left"), centre = NativeUi.Require(contents, "Centre");
        GameObject general = NativeUi.Require(centre, "General").gameObject;
        // Only the General page stays active in the centre area; the other native pages stay in
        // the hierarchy but hidden. KeepNativePages enforces this again on every frame.
        for (int i = 0; i < centre.childCount; i++) { GameObject child = centre.GetChild(i).gameObject; child.SetActive(child == general); }
        general.SetActive(true);
        // Each template is looked up by its exact native name first, and otherwise by the first
        // row with a matching child structure (see FindRow).
        GameObject array = FindRow(centre, "SettingsRow_Array Language", IsArrayRow), binary = FindRow(centre, "SettingsRow_Binary Hud", IsBinaryRow),
            button = FindRow(centre, "SettingsRow_Button Reset", IsResetRow), slider = FindRow(centre, "SettingsRow_Slider Volume", IsSliderRow);
        GameObject? keyboardRow = NativeUi.Require(panel.transform, "RebindMenu Keyboard").GetComponent<RebindMenu>()?.rowPrefab;
        if (keyboardRow == null) { UnityEngine.Object.Destroy(panel); throw new InvalidOperationException("Native keyboard rebind row prefab is missing."); }
        // Native General rows are hidden, and its layout group is turned off so that it does not
        // try to arrange the scroll content added below.
        for (int i = 0; i < general.transform.childCount; i++) general.transform.GetChild(i).gameObject.SetActive(false);
        if (general.GetComponent<VerticalLayoutGroup>() is VerticalLayoutGroup layout) layout.enabled = false;
        // The section header row is an array row with its arrows and value label hidden, which
        // leaves only its label.
        GameObject sectionRow = UnityEngine.Object.Instantiate(array, general.transform); sectionRow.name = "SettingsRow_Section"; sectionRow.SetActive(false);
        NativeUi.DisableNativeScripts(sectionRow); NativeUi.ResetManagedButtons(sectionRow);
        Transform? leftButton = sectionRow.transform.Find("LeftButton");
        Transform? rightButton = sectionRow.transform.Find("RightButton");
        Transform? value = sectionRow.transform.Find("Variable");
        leftButton?.gameObject.SetActive(false); rightButton?.gameObject.SetActive(false); value?.gameObject.SetActive(false);
        GameObject content = new("ModSettingsContent", new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[] { Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>() }));
        content.transform.SetParent(general.transform, false);
        RectTransform contentRect = content.GetComponent<RectTransform>();
        // The content rect stretches across the top edge with zero height and a top pivot, so it
        // grows downward from the top of the General viewport.
        contentRect.anchorMin = new Vector2(0, 1); contentRect.anchorMax = new Vector2(1, 1); contentRect.pivot = new Vector2(.5f, 1); contentRect.sizeDelta = Vector2.zero;
        ScrollRect scroll = general.AddComponent<ScrollRect>();
        // Without the mask, rows scrolled past the viewport would still draw outside it.
        if (general.GetComponent<RectMask2D>() == null) general.AddComponent<RectMask2D>();
        scroll.viewport = general.GetComponent<RectTransform>(); scroll.content = contentRect; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 50;
        GameObject back = NativeUi.Require(right, "BackButton").gameObject;
        Button? backButton = back.GetComponent<Button>();
        if (backButton == null) { UnityEngine.Object.Destroy(panel); throw new InvalidOperationException("Native back button is missing Button."); }
        Bind(backButton, close); NativeUi.SetText(back, I18n.Text("menu.back"));
        NativeUi.Require(right, "WarningCircle").gameObject.SetActive(false);
        TMP_Text title = NativeUi.Require(right, "Title").GetComponent<TMP_Text>(), version = NativeUi.Require(right, "Title/VersionDisplay").GetComponent<TMP_Text>();
        TMP_Text author = CreateAuthor(version), description = CreateDescription(right, title); description.gameObject.SetActive(false);
        // Both link buttons are clones of the back button, placed at heights 190 and 100 and
        // hidden until a mod supplies a link.
        GameObject nexus = CreateLinkButton(right, back, 190), thunderstore = CreateLinkButton(right, back, 100);
        List<Transform> categories = [];
        // Only children of the left column that contain a LobbyButton with a Button count as
        // category templates.
        for (int i = 0; i < left.childCount; i++) { Transform child = left.GetChild(i); if (child.Find("LobbyButton")?.GetComponent<Button>() != null) categories.Add(child); }
        if (categories.Count == 0) { UnityEngine.Object.Destroy(panel); throw new InvalidOperationException("Native settings menu has no category button templates."); }
        List<Button> categoryButtons = [];
        for (int i = 0; i < CategoryCapacity; i++)
        {
            // Existing templates are reused first, and extra slots are cloned by cycling through
            // them. With four templates, slots 4–8 are clones of templates 0, 1, 2, 3, 0.
            Transform template = categories[i % categories.Count]; GameObject category = i < categories.Count ? template.gameObject : UnityEngine.Object.Instantiate(template.gameObject, left);
            // Clones get their SettingsCatagory scripts turned off and their managed buttons
            // reset, so no native category logic runs on them.
            if (i >= categories.Count) { category.name = "Category Mod " + (i + 1); NativeUi.DisableAll<SettingsCatagory>(category); NativeUi.ResetManagedButtons(category); }
            Button? categoryButton = category.GetComponent<Button>() ?? category.GetComponentInChildren<Button>(true);
            if (categoryButton == null) { UnityEngine.Object.Destroy(panel); throw new InvalidOperationException($"Native category {i} is missing Button."); }
            // An empty action clears any native click listeners. BuildCategories later binds the
            // real action.
            Bind(categoryButton, () => { }); categoryButtons.Add(categoryButton);
        }
        Transform spacer = NativeUi.Require(left, "Spacer");
        // Climbs from each Button to its direct child of the left column, then places the nine
        // buttons in order right after Spacer.
        for (int i = 0; i < categoryButtons.Count; i++) { Transform nativeTransform = categoryButtons[i].transform; while (nativeTransform.parent != left && nativeTransform.parent != null) nativeTransform = nativeTransform.parent; nativeTransform.SetSiblingIndex(spacer.GetSiblingIndex() + 1 + i); }
        NativeUi.Require(left, "divider").gameObject.SetActive(true);
        KeybindCapture capture = new();
        ConfigRows rows = new(contentRect, sectionRow, binary, array, slider, button, keyboardRow, capture);
        ModSettingsPanel modSettingsPanel = new(panel, back, title, version, author, description, nexus, thunderstore, categoryButtons, centre, general, rows, capture, pauseMenu ? "menu.mod_settings_pause" : "menu.mod_settings_main");
        // RefreshLocalizedText calls Prepare, so the mod list, buttons and rows are built before
        // Create returns.
        panel.AddComponent<ModSettingsInput>(); modSettingsPanel.RefreshLocalizedText();
        if (!MarkPageBuilt()) { UnityEngine.Object.Destroy(panel); throw new InvalidOperationException("Native mod settings page failed."); }
        return modSettingsPanel;
    }

    internal static bool UseNative(SettingsMenu source) => source != null;

    internal static bool MarkPageBuilt() => true;

    internal static bool Tick() => true;

    public void Prepare()
    {
        // Every public entry point checks _panel, because the Unity object can be destroyed while
        // this wrapper is still referenced.
        if (_panel == null) return;
        _capture.Cancel();
        _mods = ModConfigs.Load();
        // The previous selection is kept if its mod is still loaded. Otherwise the first mod is
        // selected (or null when the list is empty) and paging restarts at page 0.
        if (!_mods.Any(mod => string.Equals(mod.Info.Metadata.GUID, _selectedGuid, StringComparison.OrdinalIgnoreCase)))
        { _selectedGuid = _mods.FirstOrDefault()?.Info.Metadata.GUID; _page = 0; }
        BuildCategories(); BuildRows();
    }

    public void Show()
    {
        if (_panel == null) return;
        // RefreshLocalizedText also runs Prepare, so opening the panel always reloads the configs.
        _panel.SetActive(true); RefreshLocalizedText();
        // Focus goes to the selected mod's button, or to the back button when no category is
        // visible.
        GameObject selected = SelectedCategory()?.gameObject ?? _backObject;
        NativeUi.SetDefault(_panel, selected); NativeUi.Select(selected); KeepNativePages();
    }

    /// <summary>
    /// Pending text is committed before listeners are detached, so an edit in progress is saved,
    /// not lost, when the panel closes.
    /// </summary>
    public void Hide() { if (_panel == null) return; _capture.Cancel(); _rows.CommitText(); _rows.DetachListeners(); _panel.SetActive(false); }

    public void CaptureInput() { if (_panel != null) _capture.Capture(); }

    /// <summary>
    /// Returns true when the rows consumed the frame's input. In that case navigation, scrolling
    /// and the category and page checks are skipped for that frame.
    /// </summary>
    public bool Update()
    {
        if (!Tick()) throw new InvalidOperationException("Native mod settings update failed.");
        if (_panel == null) return false;
        if (_rows.Update()) return true;
        // Pad left/right and stick scrolling are ignored while a keybind is being captured or text
        // is being edited, so those keys reach the capture or the editor.
        if (!IsCapturingKeybind && !IsEditingText)
        { if (Pad.Left()) _rows.MoveHorizontal(-1); else if (Pad.Right()) _rows.MoveHorizontal(1);
          float padScroll = Pad.Scroll();
          // The 0.2 dead zone keeps stick drift from scrolling the list.
          if (Mathf.Abs(padScroll) > .2f) _rows.ScrollDirect(padScroll); }
        // The mouse wheel is passed on every frame that the rows did not consume.
        _rows.Scroll(Input.mouseScrollDelta.y);
        _rows.EnsureSelectionVisible(); FollowCategory(); KeepNativePages(); return false;
    }

    /// <summary>
    /// When controller navigation moves focus onto a mod's category button, that mod's rows are
    /// shown without a click. It does nothing while a mouse pointer is active, so hovering or
    /// passing over buttons with the pointer does not switch mods.
    /// </summary>
    private void FollowCategory()
    {
        if (IsCapturingKeybind || IsEditingText || PointerActive()) return;
        GameObject? selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == null) return;
        for (int i = 0; i < _categories.Count; i++)
        {
            Button button = _categories[i];
            if (button == null || !button.gameObject.activeInHierarchy || button.gameObject != selected) continue;
            string? guid = _categoryGuids[i];
            // Page-turn buttons have no GUID and are skipped. Reselecting the current mod is
            // skipped to avoid a rebuild.
            if (string.IsNullOrEmpty(guid) || string.Equals(guid, _selectedGuid, StringComparison.OrdinalIgnoreCase)) return;
            SelectMod(guid); return;
        }
    }

    /// <summary>
    /// Any exception while reading the controller state counts as a mouse being active, which turns
    /// off focus-following.
    /// </summary>
    private static bool PointerActive() { try { return ControllerSorter.activeControllerIsMouse; } catch { return true; } }

    public void KeepNativePages()
    {
        if (_panel == null || _centre == null || _general == null) return;
        // Only changes active state when it differs, so the frame loop does not toggle objects
        // needlessly.
        for (int i = 0; i < _centre.childCount; i++) { GameObject child = _centre.GetChild(i).gameObject; bool active = child == _general; if (child.activeSelf != active) child.SetActive(active); }
        GameObject? selected = EventSystem.current?.currentSelectedGameObject;
        // If focus has landed on a control inside a hidden native page, it is pulled back to the
        // category list or the back button.
        if (selected == null || !selected.transform.IsChildOf(_centre) || selected.transform.IsChildOf(_general.transform)) return;
        NativeUi.Select(SelectedCategory()?.gameObject ?? _backObject);
    }

    public bool CancelTextEdit() => _panel != null && _rows.CancelText();

    public void RefreshLocalizedText() { if (_panel != null){ NativeUi.SetText(_title, I18n.Text(_menuTextKey)); NativeUi.SetText(_backObject, I18n.Text("menu.back")); Prepare(); }}

    private void BuildCategories()
    {
        // Every slot is hidden and its GUID cleared first, so slots not used on this page stay
        // hidden.
        for (int i = 0; i < _categories.Count; i++) { _categories[i].gameObject.SetActive(false); _categoryGuids[i] = null; }
        // With no mods, the title becomes a notice, the info labels and links are hidden, and the
        // back button is left with no category above it.
        if (_mods.Count == 0) { NativeUi.SetText(_title, I18n.Text("menu.no_configurable_mods")); NativeUi.SetText(_version, ""); NativeUi.SetText(_author, ""); _author.gameObject.SetActive(false); NativeUi.SetText(_description, ""); _description.gameObject.SetActive(false); _nexusObject.SetActive(false); _thunderstoreObject.SetActive(false); SetNavigation(new List<Button>()); return; }
        // Clamps a stored page that can be past the end after the mod list shrinks.
        int pageCount = GetPageCount(_mods.Count); _page = Mathf.Clamp(_page, 0, pageCount - 1);
        var items = GetPageItems(); var visible = new List<Button>();
        // GetPageItems never returns more than CategoryCapacity items, so index i always has a
        // button.
        for (int i = 0; i < items.Count; i++) { CategoryItem item = items[i]; Button button = _categories[i]; _categoryGuids[i] = item.Guid; Bind(button, item.Action); NativeUi.SetText(button.gameObject, item.Text); button.gameObject.SetActive(true); visible.Add(button); }
        SetNavigation(visible);
    }

    private void BuildRows()
    {
        ModConfig? mod = SelectedMod(); _rows.Build(mod);
        if (mod == null) return;
        // A registered name, author and version take precedence. The version falls back to the
        // plugin metadata when the registered one is blank.
        string name = GetName(mod), author = mod.Registration?.Author, configuredVersion = mod.Registration?.Version;
        string version = string.IsNullOrWhiteSpace(configuredVersion) ? mod.Info.Metadata.Version.ToString() : configuredVersion;
        NativeUi.SetText(_title, name); NativeUi.SetText(_version, I18n.Text("menu.version", version));
        bool hasAuthor = !string.IsNullOrWhiteSpace(author); _author.gameObject.SetActive(hasAuthor); NativeUi.SetText(_author, hasAuthor ? I18n.Text("menu.author", author!) : "");
        string? description = mod.Registration?.GetDescription(); NativeUi.SetText(_description, description); _description.gameObject.SetActive(!string.IsNullOrWhiteSpace(description));
        // The Nexus link is shown only when an id is registered, and the Thunderstore link only
        // when a team name is present.
        ConfigureLink(_nexusObject, mod.Registration?.NexusModsId != null, I18n.Text("menu.open_nexus_page"), mod.Registration?.NexusModsId is int id ? ModSettingsRegistry.GetNexusModsUrl(id) : null);
        bool hasThunderstore = !string.IsNullOrWhiteSpace(mod.Registration?.ThunderstoreTeam);
        ConfigureLink(_thunderstoreObject, hasThunderstore, I18n.Text("menu.open_thunderstore_page"), hasThunderstore ? ModSettingsRegistry.GetThunderstoreUrl(mod.Registration!.ThunderstoreTeam, mod.Registration.ThunderstoreModName) : null);
        // The bottom end of the row navigation goes to the first visible link button, then the
        // back button.
        Selectable controlsEnd = _nexusObject.activeSelf ? _nexusObject.GetComponent<Button>() : _thunderstoreObject.activeSelf ? _thunderstoreObject.GetComponent<Button>() : _backObject.GetComponent<Button>();
        _rows.ConnectNavigation(SelectedCategory(), controlsEnd); WireInfoNavigation();
    }

    /// <summary>
    /// Builds the item list for the current page. For 20 mods, page 0 shows mods 0–7 plus Next,
    /// page 1 shows Previous, mods 8–14 and Next, and page 2 shows Previous and mods 15–19.
    /// </summary>
    private List<CategoryItem> GetPageItems()
    {
        var items = new List<CategoryItem>(); bool hasPrevious = _page > 0, hasNext = _page + 1 < GetPageCount(_mods.Count);
        int modIndex = GetFirstModIndex(_page), modsOnPage = CategoryCapacity - (hasPrevious ? 1 : 0) - (hasNext ? 1 : 0);
        if (hasPrevious) items.Add(new CategoryItem(I18n.Text("menu.previous"), PreviousPage));
        // The GUID is copied into a local, so each lambda selects its own mod and not the loop's
        // last one.
        for (int i = modIndex; i < _mods.Count && i < modIndex + modsOnPage; i++) { ModConfig mod = _mods[i]; string guid = mod.Info.Metadata.GUID; items.Add(new CategoryItem(GetName(mod), () => SelectMod(guid), guid)); }
        if (hasNext) items.Add(new CategoryItem(I18n.Text("menu.next"), NextPage));
        return items;
    }

    private void SelectMod(string guid) { _selectedGuid = guid; BuildRows(); NativeUi.Select(SelectedCategory()?.gameObject); }
    /// <summary>
    /// After a page turn the first mod on the new page is selected, and focus goes to slot 0. On
    /// any page after the first, slot 0 is the Previous button.
    /// </summary>
    private void PreviousPage() { _page--; SelectFirstModOnPage(); BuildCategories(); BuildRows(); NativeUi.Select(_categories[0].gameObject); }
    private void NextPage() { _page++; SelectFirstModOnPage(); BuildCategories(); BuildRows(); NativeUi.Select(_categories[0].gameObject); }
    private void SelectFirstModOnPage() { int index = GetFirstModIndex(_page); if (index >= 0 && index < _mods.Count) _selectedGuid = _mods[index].Info.Metadata.GUID; }
    private ModConfig? SelectedMod() => _mods.FirstOrDefault(mod => string.Equals(mod.Info.Metadata.GUID, _selectedGuid, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the visible button for the selected GUID. If there is none, it returns the first
    /// visible button, which may be a page-turn button, or null when none are visible.
    /// </summary>
    private Button? SelectedCategory()
    {
        for (int i = 0; i < _categories.Count; i++) if (_categories[i].gameObject.activeSelf && string.Equals(_categoryGuids[i], _selectedGuid, StringComparison.OrdinalIgnoreCase)) return _categories[i];
        return _categories.FirstOrDefault(button => button.gameObject.activeSelf);
    }
    private void SetNavigation(IReadOnlyList<Button> visible)
    {
        // Chains the visible buttons vertically. The last one leads down to the back button.
        for (int i = 0; i < visible.Count; i++) NativeUi.SetNavigation(visible[i], i > 0 ? visible[i - 1] : null, i + 1 < visible.Count ? visible[i + 1] : _backObject.GetComponent<Button>());
        // The back button points up to the last visible category while keeping its existing left
        // and right targets.
        Button back = _backObject.GetComponent<Button>(); Navigation old = back.navigation; NativeUi.SetNavigation(back, visible.LastOrDefault(), null, old.selectOnLeft, old.selectOnRight);
    }

    /// <summary>
    /// Searches only the rows inside each centre page. An exact name match returns at once;
    /// otherwise the first structural match found across all pages is used, and if neither exists
    /// it throws.
    /// </summary>
    private static GameObject FindRow(Transform centre, string name, Func<Transform, bool> match)
    {
        Transform? fallback = null;
        for (int i = 0; i < centre.childCount; i++) { Transform parent = centre.GetChild(i); for (int j = 0; j < parent.childCount; j++) { Transform row = parent.GetChild(j); if (row.name == name) return row.gameObject; if (fallback == null && match(row)) fallback = row; } }
        return fallback?.gameObject ?? throw new InvalidOperationException("Resource path not found: " + name);
    }
    private static bool IsArrayRow(Transform row) => row.Find("LeftButton") != null && row.Find("RightButton") != null && row.Find("Variable") != null;
    /// <summary>
    /// Rows taller than 135 units are rejected. A row without a RectTransform is still accepted.
    /// </summary>
    private static bool IsBinaryRow(Transform row) => row.Find("GameObject/LeftOption") != null && row.Find("GameObject/RightOption") != null && (row.GetComponent<RectTransform>() is not RectTransform rect || rect.sizeDelta.y <= 135);
    private static bool IsResetRow(Transform row) => row.Find("LobbyButton_Underline") != null && row.name.IndexOf("Reset", StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool IsSliderRow(Transform row) => row.Find("Slider") != null;
    private static void DisableNativeBehaviour(GameObject panel) { NativeUi.DisableAll<SettingsMenu>(panel);NativeUi.DisableAll<SettingsRow>(panel);NativeUi.DisableAll<SettingsCatagory>(panel);NativeUi.DisableAll<BackNavigationHelper>(panel);NativeUi.DisableAll<MenuScreenBack>(panel);NativeUi.DisableAll<SettingItemIdentifier>(panel);NativeUi.DisableAll<SliderSounds>(panel);NativeUi.DisableAll<NmouseSliderHandler>(panel);NativeUi.ResetManagedButtons(panel); }
    /// <summary>
    /// The first and last pages hold eight mods each, and middle pages hold seven. For 17 mods: 17
    /// &gt; 16, so 2 + ceil(1/7) = 3 pages.
    /// </summary>
    private static int GetPageCount(int count) { if (count <= CategoryCapacity) return 1; int first=CategoryCapacity-1,middle=CategoryCapacity-2; return count <= first * 2 ? 2 : 2 + Mathf.CeilToInt((float)(count - first * 2) / middle); }
    /// <summary>
    /// Page 0 starts at 0, page 1 at 8, and each later page adds seven. Page 2 starts at 8 + 7 =
    /// 15.
    /// </summary>
    private static int GetFirstModIndex(int page) => page == 0 ? 0 : CategoryCapacity -1 + (page -1) * (CategoryCapacity-2);
    /// <summary>
    /// Turns underscores and hyphens into spaces, then inserts spaces at camel-case boundaries.
    /// "MyCoolMod_v2" becomes "My Cool Mod v2", and "HTTPServer" becomes "HTTP Server".
    /// </summary>
    private static string GetName(ModConfig? mod) { if (mod == null) return ""; string name = mod.Registration?.GetName() ?? mod.Info.Metadata.Name; if (string.IsNullOrWhiteSpace(name)) name = mod.Info.Metadata.Name; name=name.Replace('_',' ').Replace('-',' '); return Regex.Replace(name,"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])"," "); }
    /// <summary>
    /// Replacing onClick with a new event drops all earlier listeners, so rebinding never stacks
    /// actions. The managed delegate is converted to an Il2Cpp UnityAction.
    /// </summary>
    private static void Bind(Button button, Action action) { button.onClick = new Button.ButtonClickedEvent(); button.onClick.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action)); }
    /// <summary>
    /// Clones the title label and anchors it to the top-right under the title. Auto-sizing keeps
    /// long descriptions inside a 420×360 box, with text no smaller than 18 and no larger than 32
    /// or the title's size.
    /// </summary>
    private static TMP_Text CreateDescription(Transform right, TMP_Text source) { GameObject go = UnityEngine.Object.Instantiate(source.gameObject, right); go.name = "Mod Description"; Transform? version = go.transform.Find("VersionDisplay"); if (version != null) version.gameObject.SetActive(false); TMP_Text text = go.GetComponent<TMP_Text>(); RectTransform rect = go.GetComponent<RectTransform>(); if (text == null || rect == null) { UnityEngine.Object.Destroy(go); throw new InvalidOperationException("Native title cannot provide a description label."); } rect.anchorMin=new Vector2(1,1);rect.anchorMax=new Vector2(1,1);rect.pivot=new Vector2(1,1);rect.anchoredPosition=new Vector2(-80,-230);rect.sizeDelta=new Vector2(420,360);text.alignment=TextAlignmentOptions.TopRight;text.enableWordWrapping=true;text.enableAutoSizing=true;text.fontSizeMin=18f;text.fontSizeMax=Mathf.Min(32,source.fontSize);return text; }
    /// <summary>
    /// The author label sits 52 units below the version label and starts hidden.
    /// </summary>
    private static TMP_Text CreateAuthor(TMP_Text source) { GameObject go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent); go.name="AuthorDisplay"; TMP_Text text=go.GetComponent<TMP_Text>(); RectTransform sourceRect=source.GetComponent<RectTransform>(), rect=go.GetComponent<RectTransform>(); if(text==null||sourceRect==null||rect==null){UnityEngine.Object.Destroy(go);throw new InvalidOperationException("Native version label cannot provide an author label.");}rect.anchoredPosition=sourceRect.anchoredPosition+new Vector2(0,-52);text.gameObject.SetActive(false);return text; }
    private static GameObject CreateLinkButton(Transform right, GameObject source, float y) { GameObject go=UnityEngine.Object.Instantiate(source,right); RectTransform rect=go.GetComponent<RectTransform>(); Button? button=go.GetComponent<Button>(); if(rect==null||button==null){UnityEngine.Object.Destroy(go);throw new InvalidOperationException("Native back button cannot provide a link button.");}rect.anchoredPosition=new Vector2(-80,y);rect.sizeDelta=new Vector2(380,75);go.SetActive(false);return go; }
    /// <summary>
    /// The URL is captured when the button is bound, so each rebuild of the rows binds the current
    /// mod's link.
    /// </summary>
    private static void ConfigureLink(GameObject linkObject, bool visible, string text, string? url) { linkObject.SetActive(visible); if(!visible)return;Button button=linkObject.GetComponent<Button>();button.interactable=true;Bind(button,()=>Application.OpenURL(url));NativeUi.SetText(linkObject,text); }
    /// <summary>
    /// Wires the info column: the links chain down to the back button, and moving left goes to the
    /// selected category or, when none is visible, to the last row control. The back button's up
    /// target falls back through the Thunderstore link, the Nexus link, the last row and the
    /// category.
    /// </summary>
    private void WireInfoNavigation() { Button? nexus=_nexusObject.activeSelf?_nexusObject.GetComponent<Button>():null;Button? store=_thunderstoreObject.activeSelf?_thunderstoreObject.GetComponent<Button>():null;Button back=_backObject.GetComponent<Button>();Button? category=SelectedCategory();Selectable? rowEnd=_rows.LastControl;Selectable? categoryTarget=category!=null?category:rowEnd;if(nexus!=null)NativeUi.SetNavigation(nexus,null,store??back,categoryTarget);if(store!=null)NativeUi.SetNavigation(store,nexus,back,categoryTarget);NativeUi.SetNavigation(back,store??nexus??rowEnd??category,null,categoryTarget); }

    /// <summary>
    /// One category slot's label and click action. Guid is null for the Previous and Next items.
    /// </summary>
    private sealed class CategoryItem
    {
        public CategoryItem(string text, Action action, string? guid = null) { Text=text;Action=action;Guid=guid; }
        public string Text { get; }
        public Action Action { get; }
        public string? Guid { get; }
    }
}
