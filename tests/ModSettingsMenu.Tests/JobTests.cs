/*
 * End-to-end tests for the menu plug-in. Each test starts its own Game with the menu plug-in
 * alone, with the example plug-in, or with many small mods. It drives the game through host
 * commands such as click, key, choose, slide, type, drag, hover, lang and frame. It then checks
 * the scene, the saved config lines, Harmony's patch list or the console output. Paths are built
 * from the Tabs and Window prefixes and Game.Page.
 */
using System;
using System.Linq;
using HarmonyLib;
using ModSettingsMenu.Api;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace ModSettingsMenu.Tests;

/// <summary>One test a job, started where the user starts: the host, the plug-ins, the game.</summary>
public class JobTests
{
    private const string Tabs = "Canvas/Settings/Window/Mod Settings Tab Scroll/Viewport/Content/";
    private const string Window = "Canvas/Settings/Window/";

    [Fact]
    public void Start_AppliesEveryPatch()
    {
        // The returned game is not needed, because starting the host is what applies the patches.
        Game.WithMenuOnly();

        // Only methods whose patch owners include the plug-in's Harmony id are listed, named as
        // DeclaringType.Method. They are sorted so that the comparison does not depend on patch
        // order.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("IxtaVex.Sunkenland.ModSettingsMenu"))
            .Select(method => method.DeclaringType.Name + "." + method.Name)
            .OrderBy(name => name);
        Assert.Equal(new[]
        {
            "Global.ButtonEscape", "InputSystemUIInputModule.ProcessPointerButtonDrag", "Mainframe.Start",
            "MultipleDisplayUtilities.GetRelativeMousePositionForDrag", "Slider.OnEnable", "UIGameMenu.Awake", "UIMenu.Awake",
            "UISettings.Close", "UISettings.Open", "UISettings.Update"
        }, patched);
    }

    [Fact]
    public void TitleMenu_GetsOneEntryAfterSettings()
    {
        var game = Game.WithMenuOnly();

        var buttons = game.Find("Canvas/Title Menu/Buttons").transform;
        // The entry must sit directly after Settings and before Quit in child order.
        Assert.Equal(new[] { "Play", "Settings", "Mod Settings Button", "Quit" },
            Enumerable.Range(0, buttons.childCount).Select(i => buttons.GetChild(i).name));
        Assert.Equal("Mod Settings", game.Text("Canvas/Title Menu/Buttons/Mod Settings Button"));
        var settings = game.Get<Button>("Canvas/Title Menu/Buttons/Settings");
        var entry = game.Get<Button>("Canvas/Title Menu/Buttons/Mod Settings Button");
        var quit = game.Get<Button>("Canvas/Title Menu/Buttons/Quit");
        // Navigation is rewired both ways: Settings down to the entry and the entry up to
        // Settings, then the entry down to Quit and Quit up to the entry.
        Assert.Same(entry, settings.navigation.selectOnDown);
        Assert.Same(settings, entry.navigation.selectOnUp);
        Assert.Same(quit, entry.navigation.selectOnDown);
        Assert.Same(entry, quit.navigation.selectOnUp);
    }

    [Fact]
    public void PauseMenu_GetsEntryAfterSettings()
    {
        // Play starts the game and Escape opens the pause menu, which must then hold the entry as
        // well.
        var game = Game.WithMenuOnly().Run("click Canvas/Title Menu/Buttons/Play", "key Escape");

        var buttons = game.Find("Canvas/Pause Menu/Buttons").transform;
        Assert.Equal(new[] { "Resume", "Settings", "Mod Settings Button" },
            Enumerable.Range(0, buttons.childCount).Select(i => buttons.GetChild(i).name));
        Assert.Equal("Mod Settings", game.Text("Canvas/Pause Menu/Buttons/Mod Settings Button"));

        game.Run("click Canvas/Pause Menu/Buttons/Mod Settings Button");
        // The entry opens the mod panel and hides the pause menu.
        Assert.True(game.Shows(Window + "Mod Settings Panel"));
        Assert.False(game.Shows("Canvas/Pause Menu"));
    }

    [Fact]
    public void OpenPage_HidesNativeAndShowsOneTabPerConfigurableMod()
    {
        var game = Game.WithExample().OpenPage();

        Assert.False(game.Shows("Canvas/Title Menu"));
        // activeSelf is used rather than Shows, so each native part must be switched off itself
        // and not just hidden by an inactive parent.
        Assert.False(game.Find(Window + "Content").activeSelf);
        Assert.False(game.Find(Window + "Tabs/General").activeSelf);
        Assert.False(game.Find(Window + "Reset").activeSelf);
        Assert.False(game.Find(Window + "Close").activeSelf);
        // GetComponentsInChildren skips inactive objects, so only shown tabs count. With the
        // example plug-in loaded, exactly one tab is expected, and it starts selected.
        var tabs = game.Find(Tabs.TrimEnd('/')).GetComponentsInChildren<Toggle>();
        var tab = Assert.Single(tabs);
        // The tab's label text sits on the same object as its Toggle.
        Assert.Equal("Example Mod", tab.GetComponent<TMP_Text>().text);
        Assert.True(tab.isOn);
        Assert.True(game.Shows(Game.Page + "Mod Setting - Difficulty"));
    }

    [Fact]
    public void OpenPage_WithoutConfigurableMods_ShowsOneHeading()
    {
        var game = Game.WithMenuOnly().OpenPage();

        // Only active texts are collected, so the heading must be the only visible text on the
        // page; Reset has nothing to reset and is not interactable.
        var shown = game.Find(Game.Page.TrimEnd('/')).GetComponentsInChildren<TMP_Text>();
        Assert.Equal("No configurable mods", Assert.Single(shown).text);
        Assert.False(game.Get<Button>(Window + "Mod Settings Reset Button").interactable);
    }

    [Fact]
    public void SwitchTab_SelectsModScrollsToItAndIsKeptOnReopen()
    {
        var game = Game.WithManyMods().OpenPage();
        var scroll = game.Get<ScrollRect>(Window + "Mod Settings Tab Scroll");
        // The first tab belongs to the example mod, and the tab strip starts at its left end.
        Assert.True(game.Get<Toggle>(Tabs + "Mod Settings Tab - Example.Sunkenland.ExampleMod").isOn);
        Assert.Equal(0f, scroll.horizontalNormalizedPosition);

        // The second click on the already selected tab must leave it selected rather than turn it
        // off.
        game.Run("click " + Tabs + "Mod Settings Tab - Test.Mod12", "click " + Tabs + "Mod Settings Tab - Test.Mod12");
        Assert.True(game.Get<Toggle>(Tabs + "Mod Settings Tab - Test.Mod12").isOn);
        Assert.False(game.Get<Toggle>(Tabs + "Mod Settings Tab - Example.Sunkenland.ExampleMod").isOn);
        Assert.True(game.Shows(Game.Page + "Mod Setting - Volume"));
        Assert.False(game.Shows(Game.Page + "Mod Setting - Difficulty"));
        // Selecting the last tab scrolls the strip close to its right end, past 0.9 of the way.
        Assert.True(scroll.horizontalNormalizedPosition > 0.9f);

        // Closing and reopening keeps the last selected tab instead of returning to the first one.
        game.Run("click " + Window + "Mod Settings Close Button").OpenPage();
        Assert.True(game.Get<Toggle>(Tabs + "Mod Settings Tab - Test.Mod12").isOn);
    }

    [Fact]
    public void EditSetting_RowsByTypeSaveAcceptedAndRestoreRefusedValues()
    {
        var game = Game.WithExample().OpenPage();
        var content = game.Find(Game.Page.TrimEnd('/')).transform;
        // Only active rows whose names start with Mod Settings Section count as headings, read in
        // child order.
        var headings = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i))
            .Where(row => row.gameObject.activeSelf && row.name.StartsWith("Mod Settings Section")).Select(row => row.GetComponent<TMP_Text>().text);
        Assert.Equal(new[] { "General", "Display", "Controls" }, headings);
        // The key MaxItemCount is labelled Max Item Count.
        Assert.Equal("Max Item Count", game.Text(Game.Page + "Mod Setting - MaxItemCount"));

        // There is one command per row type. The click turns Enabled off, option index 2 of
        // Difficulty is Hard, and UIScale gets 1.3. PlayerTitle gets an accepted text and
        // SwimSpeed a refused one, fast.
        game.Run("click " + Game.Page + "Mod Setting - Enabled",
            "choose " + Game.Page + "Mod Setting - Difficulty = 2",
            "slide " + Game.Page + "Mod Setting - UIScale = 1.3",
            "type " + Game.Page + "Mod Setting - PlayerTitle = Admiral",
            "type " + Game.Page + "Mod Setting - SwimSpeed = fast");

        Assert.Equal("Enabled = false", game.SavedLine(Game.ExampleGuid, "Enabled"));
        Assert.Equal("Difficulty = Hard", game.SavedLine(Game.ExampleGuid, "Difficulty"));
        // The slide to 1.3 ends at 1.25, and the slider, its value label and the saved line all
        // agree on it.
        Assert.Equal(1.25f, game.Get<Slider>(Game.Page + "Mod Setting - UIScale").value);
        Assert.Equal("1.25", game.Text(Game.Page + "Mod Setting - UIScale/ValueBackground/tmpValue"));
        Assert.Equal("UIScale = 1.25", game.SavedLine(Game.ExampleGuid, "UIScale"));
        Assert.Equal("PlayerTitle = Admiral", game.SavedLine(Game.ExampleGuid, "PlayerTitle"));
        // The refused text is replaced by 1.5, which also stays as the saved value.
        Assert.Equal("1.5", game.Get<TMP_InputField>(Game.Page + "Mod Setting - SwimSpeed").text);
        Assert.Equal("SwimSpeed = 1.5", game.SavedLine(Game.ExampleGuid, "SwimSpeed"));
    }

    [Fact]
    public void KeybindCapture_StoresNextKeyAndEscapeCancels()
    {
        const string key = Game.Page + "Mod Setting - ToggleKey/ValueBackground";
        // Clicking the value starts capture, and the value shows Press a key until a key arrives.
        var game = Game.WithExample().OpenPage().Run("click " + key);
        Assert.Equal("Press a key", game.Text(key));

        // The next key pressed is stored, shown and saved at once.
        game.Run("key G");
        Assert.Equal("G", game.Text(key));
        Assert.Equal("ToggleKey = G", game.SavedLine(Game.ExampleGuid, "ToggleKey"));

        // Escape during capture cancels it. The old key stays, and the panel stays open rather
        // than Escape closing it.
        game.Run("click " + key, "key Escape");
        Assert.Equal("G", game.Text(key));
        Assert.True(game.Shows(Window + "Mod Settings Panel"));
    }

    [Fact]
    public void ModInformation_ShowsDetailsOpensLinksAndUnderlinesOnHover()
    {
        const string info = Game.Page + "Mod Settings Information/";
        var game = Game.WithExample().OpenPage();
        // The information text joins the version, the author and the two link names with middle
        // dots, then adds a blank line and the description.
        Assert.Equal("V1.0.0 · Example Author · Nexus · Thunderstore\n\nShows every kind of setting row.", game.Text(info + "Information Text"));

        // Printed captures the console, where each opened link shows up as an OpenURL line.
        Assert.Contains("OpenURL https://www.nexusmods.com/sunkenland/mods/123", game.Printed("click " + info + "Nexus Mods Link 0"));
        Assert.Contains("OpenURL https://thunderstore.io/c/sunkenland/p/Example/ExampleMod/", game.Printed("click " + info + "Thunderstore Link 0"));

        // Hovering a link wraps its name in TMP underline tags, and unhovering removes them.
        game.Run("hover " + info + "Thunderstore Link 0");
        Assert.StartsWith("V1.0.0 · Example Author · Nexus · <u>Thunderstore</u>", game.Text(info + "Information Text"));
        game.Run("unhover " + info + "Thunderstore Link 0");
        Assert.StartsWith("V1.0.0 · Example Author · Nexus · Thunderstore\n", game.Text(info + "Information Text"));
    }

    [Fact]
    public void Reset_SetsDefaultsSavesAndRebuilds()
    {
        // Difficulty is moved to option 0 and Enabled is turned off, so the reset has two changed
        // values to restore.
        var game = Game.WithExample().OpenPage()
            .Run("choose " + Game.Page + "Mod Setting - Difficulty = 0", "click " + Game.Page + "Mod Setting - Enabled");

        game.Run("click " + Window + "Mod Settings Reset Button");

        // After the reset, the rebuilt rows show the defaults, Normal and on, and the file holds
        // them too.
        Assert.Equal("Normal", game.Text(Game.Page + "Mod Setting - Difficulty/ValueBackground/Language/Label"));
        Assert.True(game.Get<Toggle>(Game.Page + "Mod Setting - Enabled").isOn);
        Assert.Equal("Difficulty = Normal", game.SavedLine(Game.ExampleGuid, "Difficulty"));
        Assert.Equal("Enabled = true", game.SavedLine(Game.ExampleGuid, "Enabled"));
    }

    [Fact]
    public void ClosePage_ClosesSettingsAndRestoresNative()
    {
        var game = Game.WithExample().OpenPage().Run("click " + Window + "Mod Settings Close Button");

        Assert.False(game.Shows("Canvas/Settings"));
        Assert.True(game.Shows("Canvas/Title Menu"));
        game.Run("click Canvas/Title Menu/Buttons/Settings");
        // The second Assert argument names the path that failed.
        foreach (var native in new[] { "Content", "Tabs/General", "Tabs/Audio", "Reset", "Close" }) Assert.True(game.Shows(Window + native), native);
        foreach (var added in new[] { "Mod Settings Panel", "Mod Settings Tab Scroll", "Mod Settings Reset Button", "Mod Settings Close Button" })
            Assert.False(game.Shows(Window + added), added);
    }

    [Fact]
    public void RegistrationApi_ValidatesAndRefreshesTheOpenPage()
    {
        // A blank GUID, a Nexus id of 0, a team without a mod name and a team name with a hyphen
        // are all refused before any game starts.
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.Register(" "));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModSettingsRegistry.Register("Test.Api", new ModSettingsModOptions { NexusModsId = 0 }));
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.Register("Test.Api", new ModSettingsModOptions { ThunderstoreTeam = "Team" }));
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.Register("Test.Api", new ModSettingsModOptions { ThunderstoreTeam = "Te-am", ThunderstoreModName = "Mod" }));
        Assert.Equal("https://www.nexusmods.com/sunkenland/mods/7", ModSettingsRegistry.GetNexusModsUrl(7));
        // Spaces around the team name are trimmed in the built URL.
        Assert.Equal("https://thunderstore.io/c/sunkenland/p/Team/Mod/", ModSettingsRegistry.GetThunderstoreUrl(" Team ", "Mod"));

        var game = Game.WithExample().OpenPage();
        // The result of TryGet is not checked, because the example mod is expected to be
        // registered.
        ModSettingsRegistry.TryGet(Game.ExampleGuid, out var registration);
        // Order -1 moves the Controls section ahead of the other sections and SwimSpeed to the top
        // of General. The open page shows the changes after one frame.
        registration.ConfigureSection("Controls", section => section.Order = -1)
            .ConfigureEntry("General", "SwimSpeed", entry => entry.Order = -1);
        game.Run("frame");
        var content = game.Find(Game.Page.TrimEnd('/')).transform;
        var rows = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).Where(row => row.activeSelf).Select(row => row.name).ToList();
        // Controls is expected as the second active row, after the row that leads the page.
        Assert.Equal("Mod Settings Section - Controls", rows[1]);
        Assert.Equal("Mod Setting - SwimSpeed", rows[rows.IndexOf("Mod Settings Section - General") + 1]);

        // After a frame, unregistering removes the information row, while the setting rows stay
        // shown.
        Assert.True(ModSettingsRegistry.Unregister(Game.ExampleGuid));
        game.Run("frame");
        // Transform.Find skips destroyed children, so a removed row gives null here.
        Assert.Null(content.Find("Mod Settings Information"));
        Assert.True(game.Shows(Game.Page + "Mod Setting - SwimSpeed"));
    }

    [Fact]
    public void LanguageChange_RelabelsAndSwitchesTabFont()
    {
        var game = Game.WithExample();
        // The entry label is made stale first, so the test can see it rewritten on the language
        // change.
        game.Find("Canvas/Title Menu/Buttons/Mod Settings Button").GetComponentInChildren<TMP_Text>().text = "stale";
        // Switching to zh-Hans while the page is open relabels the open tab.
        game.OpenPage().Run("lang zh-Hans");

        Assert.Equal("Mod Settings", game.Text("Canvas/Title Menu/Buttons/Mod Settings Button"));
        var label = game.Get<TMP_Text>(Tabs + "Mod Settings Tab - Example.Sunkenland.ExampleMod");
        Assert.Equal("示例模组", label.text);
        // The tab font is swapped for one whose characters include the new glyphs.
        Assert.Equal("NotoSansSC-Regular SDF", label.font.name);
        Assert.Contains('示', label.font.characters);

        // Tampering with the label is undone within one frame: the text is restored and the label
        // is enabled again.
        label.text = "stale";
        label.enabled = false;
        game.Run("frame");
        Assert.Equal("示例模组", label.text);
        Assert.True(label.enabled);
    }

    [Fact]
    public void SliderDrag_TakesRaycastsFallsBackOnOtherDisplaysAndDragsWithoutDelta()
    {
        var game = Game.WithExample();
        const string native = Window + "Content/General/Mouse Sensitivity/TitleAndSlider/Slider mouse sensitivity/Background";
        // The native slider's background takes no raycasts until the page opens; after that, both
        // it and the mod slider's background do.
        Assert.False(game.Find(native).GetComponent<Image>().raycastTarget);
        game.OpenPage();
        Assert.True(game.Find(native).GetComponent<Image>().raycastTarget);
        Assert.True(game.Find(Game.Page + "Mod Setting - MaxItemCount/TitleAndSlider/Slider mouse sensitivity/Background").GetComponent<Image>().raycastTarget);

        // There are three drags: MaxItemCount to 0.25 on display 1, UIScale to 1, and the page's
        // vertical scrollbar to 0, the last two with still.
        // MultipleDisplayUtilities.GetRelativeMousePositionForDrag returns false for any display
        // but 0, yet the first value must still be saved.
        game.Run("drag " + Game.Page + "Mod Setting - MaxItemCount/TitleAndSlider/Slider mouse sensitivity = 0.25 display 1",
            "drag " + Game.Page + "Mod Setting - UIScale/TitleAndSlider/Slider mouse sensitivity = 1 still",
            "drag Canvas/Settings/Window/Mod Settings Panel/Scroll View/Scrollbar Vertical = 0 still");

        Assert.Equal("MaxItemCount = 5", game.SavedLine(Game.ExampleGuid, "MaxItemCount"));
        Assert.Equal("UIScale = 2", game.SavedLine(Game.ExampleGuid, "UIScale"));
        Assert.Equal(0.5f, game.Get<Scrollbar>(Window + "Mod Settings Panel/Scroll View/Scrollbar Vertical").value);
    }
}
