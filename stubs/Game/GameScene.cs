// Stand-in for the game's scene: builds the title menu, the pause menu, the settings window with its
// tabs, General and Keybinding pages, reset and close buttons, and the fonts with their CJK
// fallbacks, in code, under the names the plug-in looks up. No art: images are blank.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Build sets the shared font first, with three dynamic fallback assets, because every SetLabel
/// assigns it. It then makes a 1920 by 1080 canvas, the Global and Mainframe objects, the hidden
/// title and pause menus and the settings window, filling each component's private fields through
/// its Init method. BuildSettings lays out five tabs in one ToggleGroup with only the first on, and
/// five stretched pages with only the first active. The General page holds a sensitivity slider
/// from 0.1 to 10 set at 1, a camera-shake toggle and a four-language dropdown. The pages after
/// Keybinding hold only a heading. BuildKeybinding puts three key rows in a scroll view. Place sets
/// anchors, pivot, position and size in one call. Row stacks rows 90 apart, so each 80-high row
/// leaves a 10 gap below it. Every label gets the shared font at size 24.
/// </summary>
internal static class GameScene
{
    private static TMP_FontAsset _font;

    internal static void Build()
    {
        _font = new TMP_FontAsset { name = "LiberationSans SDF" };
        foreach (var name in new[] { "NotoSansSC-Regular SDF", "NotoSansJP-Regular SDF", "NotoSansKR-Regular SDF" })
            _font.fallbackFontAssetTable.Add(new TMP_FontAsset { name = name, atlasPopulationMode = AtlasPopulationMode.Dynamic, sourceFontFile = new Font { name = name } });

        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        // Global comes before UISettings, so Escape reaches ButtonEscape before UISettings.Update.
        var global = Make("Global", canvas.transform, typeof(Global)).GetComponent<Global>();
        var mainframe = Make("Mainframe", canvas.transform, typeof(Mainframe)).GetComponent<Mainframe>();

        var title = Make("Title Menu", canvas.transform);
        title.SetActive(false);
        Stretch(title);
        var titleButtons = Make("Buttons", title.transform);
        mainframe.UIMenu = title.AddComponent<UIMenu>();
        var titleMenu = Chain(MakeButton("Play", titleButtons.transform, "Play", 100f),
            MakeButton("Settings", titleButtons.transform, "Settings", 0f), MakeButton("Quit", titleButtons.transform, "Quit", -100f));
        mainframe.UIMenu.Init(titleMenu[0], titleMenu[1], titleMenu[2]);

        var pause = Make("Pause Menu", canvas.transform);
        pause.SetActive(false);
        Stretch(pause);
        var pauseButtons = Make("Buttons", pause.transform);
        global.uiGameMenu = pause.AddComponent<UIGameMenu>();
        var pauseMenu = Chain(MakeButton("Resume", pauseButtons.transform, "Resume", 50f), MakeButton("Settings", pauseButtons.transform, "Settings", -50f));
        global.uiGameMenu.Init(pauseMenu[0], pauseMenu[1]);

        mainframe.uiSettings = BuildSettings(canvas.transform);
    }

    private static UISettings BuildSettings(Transform canvas)
    {
        var settingsObject = Make("Settings", canvas);
        settingsObject.SetActive(false);
        Stretch(settingsObject);
        var window = Make("Window", settingsObject.transform);
        ((RectTransform)window.transform).sizeDelta = new Vector2(1600f, 900f);

        var tabNames = new[] { "General", "Keybinding", "Graphics", "Audio", "Controllers" };
        var tabGroup = Make("Tabs", window.transform, typeof(ToggleGroup));
        Place(tabGroup, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 80f));
        var tabs = tabNames.Select((name, i) =>
        {
            var tab = Make(name, tabGroup.transform, typeof(TextMeshProUGUI), typeof(Toggle));
            Place(tab, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(80f + 150f * i, 0f), new Vector2(160f, 60f));
            SetLabel(tab, name);
            var toggle = tab.GetComponent<Toggle>();
            toggle.group = tabGroup.GetComponent<ToggleGroup>();
            toggle.SetIsOnWithoutNotify(i == 0);
            return toggle;
        }).ToArray();

        var content = Make("Content", window.transform);
        Stretch(content);
        ((RectTransform)content.transform).offsetMin = new Vector2(20f, 100f);
        ((RectTransform)content.transform).offsetMax = new Vector2(-20f, -100f);
        var panels = tabNames.Select((name, i) =>
        {
            var panel = Make(name, content.transform);
            Stretch(panel);
            panel.SetActive(i == 0);
            if (i > 1) Row(Make("Heading", panel.transform, typeof(TextMeshProUGUI)), 0, name);
            return panel;
        }).ToArray();

        var general = panels[0].transform;
        Row(Make("Heading", general, typeof(TextMeshProUGUI)), 0, "General");
        var row = Make("Mouse Sensitivity", general, typeof(HorizontalLayoutGroup), typeof(CustomTMPSlider));
        Row(row, 1, null);
        var titleAndSlider = Make("TitleAndSlider", row.transform);
        Place(titleAndSlider, Vector2.zero, new Vector2(0.75f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var title = Make("tmpTitle", titleAndSlider.transform, typeof(TextMeshProUGUI));
        Place(title, new Vector2(0f, 0.5f), Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        SetLabel(title, "Mouse Sensitivity");
        var sliderObject = Make("Slider mouse sensitivity", titleAndSlider.transform);
        Place(sliderObject, Vector2.zero, new Vector2(1f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var background = Make("Background", sliderObject.transform, typeof(Image));
        Stretch(background);
        var fill = Make("Fill", Make("Fill Area", sliderObject.transform).transform, typeof(Image));
        var handle = Make("Handle", Make("Handle Slide Area", sliderObject.transform).transform, typeof(Image));
        foreach (var image in new[] { background, fill, handle }) image.GetComponent<Image>().raycastTarget = false;
        var slider = sliderObject.AddComponent<Slider>();
        slider.fillRect = (RectTransform)fill.transform;
        slider.targetGraphic = handle.GetComponent<Image>();
        slider.minValue = 0.1f;
        slider.maxValue = 10f;
        slider.value = 1f;
        var valueBackground = MakeButton("ValueBackground", row.transform, null, 0f);
        Place(valueBackground.gameObject, new Vector2(0.75f, 0f), Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var value = Make("tmpValue", valueBackground.transform, typeof(TextMeshProUGUI));
        Stretch(value);
        SetLabel(value, "1.0");

        var cameraShake = Make("Camera Shake", general, typeof(Toggle));
        Row(cameraShake, 2, null);
        var check = Make("Checkmark", Make("Background", cameraShake.transform, typeof(Image)).transform, typeof(Image));
        var toggle = cameraShake.GetComponent<Toggle>();
        toggle.targetGraphic = check.GetComponent<Image>();
        toggle.SetIsOnWithoutNotify(true);
        SetLabel(Make("Label", cameraShake.transform, typeof(TextMeshProUGUI)), "Camera Shake");

        var language = Make("Language", general, typeof(Image), typeof(TMP_Dropdown));
        Row(language, 3, null);
        var caption = Make("Label", language.transform, typeof(TextMeshProUGUI));
        Stretch(caption);
        Make("Arrow", language.transform, typeof(Image));
        var dropdown = language.GetComponent<TMP_Dropdown>();
        dropdown.captionText = caption.GetComponent<TMP_Text>();
        dropdown.options.AddRange(new[] { "English", "简体中文", "日本語", "한국어" }.Select(option => new TMP_Dropdown.OptionData(option)));
        dropdown.RefreshShownValue();

        BuildKeybinding(panels[1].transform);

        var reset = MakeButton("Reset", window.transform, "Reset to Default", 0f);
        Place(reset.gameObject, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(20f, 20f), new Vector2(300f, 60f));
        var close = MakeButton("Close", window.transform, "Close", 0f);
        Place(close.gameObject, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-20f, 20f), new Vector2(200f, 60f));

        var settings = settingsObject.AddComponent<UISettings>();
        settings.Init(panels, tabs, slider, value.GetComponent<TMP_Text>(), toggle, dropdown, reset, close);
        return settings;
    }

    private static void BuildKeybinding(Transform page)
    {
        var scrollObject = Make("Scroll View", page, typeof(Image), typeof(ScrollRect));
        Stretch(scrollObject);
        ((RectTransform)scrollObject.transform).offsetMax = new Vector2(-30f, 0f);
        var viewport = Make("Viewport", scrollObject.transform, typeof(Image), typeof(RectMask2D));
        Stretch(viewport);
        var content = Make("Content", viewport.transform);
        Place(content, new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 1200f));
        var scrollbarObject = Make("Scrollbar Vertical", scrollObject.transform, typeof(Image), typeof(Scrollbar));
        Place(scrollbarObject, new Vector2(1f, 0f), Vector2.one, new Vector2(1f, 1f), new Vector2(30f, 0f), new Vector2(20f, 0f));
        Make("Handle", Make("Sliding Area", scrollbarObject.transform).transform, typeof(Image));
        var scroll = scrollObject.GetComponent<ScrollRect>();
        scroll.content = (RectTransform)content.transform;
        scroll.viewport = (RectTransform)viewport.transform;
        scroll.verticalScrollbar = scrollbarObject.GetComponent<Scrollbar>();

        var bindings = new[] { ("Move Forward", "W"), ("Jump", "Space"), ("Interact", "E") };
        for (var i = 0; i < bindings.Length; i++)
        {
            var row = Make(bindings[i].Item1, content.transform, typeof(HorizontalLayoutGroup));
            Row(row, i, null);
            SetLabel(Make("Title", row.transform, typeof(TextMeshProUGUI)), bindings[i].Item1);
            var key = MakeButton("Key", row.transform, bindings[i].Item2, 0f);
            key.gameObject.AddComponent<LocalizedKeybindingButton>();
        }
    }

    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    private static Button MakeButton(string name, Transform parent, string text, float y)
    {
        var go = Make(name, parent, typeof(Image), typeof(Button));
        Place(go, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, y), new Vector2(300f, 80f));
        var button = go.GetComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        if (text != null) SetLabel(Make("Text", go.transform, typeof(TextMeshProUGUI)), text);
        return button;
    }

    /// <summary>Links the buttons for keyboard navigation, top to bottom.</summary>
    private static Button[] Chain(params Button[] buttons)
    {
        for (var i = 0; i < buttons.Length; i++)
            buttons[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? buttons[i - 1] : null,
                selectOnDown = i + 1 < buttons.Length ? buttons[i + 1] : null
            };
        return buttons;
    }

    private static void SetLabel(GameObject go, string text)
    {
        var label = go.GetComponent<TMP_Text>();
        label.text = text;
        label.font = _font;
        label.fontSize = 24f;
    }

    /// <summary>A row across the page's width, 80 high, the index-th from the top.</summary>
    private static void Row(GameObject go, int index, string text)
    {
        Place(go, new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 1f), new Vector2(0f, -90f * index), new Vector2(0f, 80f));
        if (text != null) SetLabel(go, text);
    }

    private static void Stretch(GameObject go) => Place(go, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

    private static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
