// The README's example plug-in: binds a bool, an enum, a ranged int, a string, a number
// without range, a KeyCode, a listed value and a ranged float, and registers itself with Mod Settings Menu's API.
using BepInEx;
using BepInEx.Configuration;
using ModSettingsMenu.Api;
using SunkenlandLocalizationAPI.Api;
using UnityEngine;

namespace ExamplePlugin
{
    /// <summary>
    /// Awake binds eight settings in the plug-in's own config file, then registers the plug-in
    /// under its GUID with its display details. ConfigureSection is chained onto that call to set
    /// the General section's order to 0. The bound entries are not kept in fields.
    /// </summary>
    public enum Difficulty { Easy, Normal, Hard }

    [BepInPlugin("Example.Sunkenland.ExampleMod", "Example Mod", "1.0.0")]
    [BepInDependency("IxtaVex.Sunkenland.ModSettingsMenu", "1.3.0")]
    public sealed class ExamplePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Turns the mod on.");
            Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the sea is.");
            // A saved value is clamped when it is loaded: 25 in the file becomes 20, and -3
            // becomes 0.
            Config.Bind("General", "MaxItemCount", 10, new ConfigDescription("Items kept.", new AcceptableValueRange<int>(0, 20)));
            Config.Bind("General", "PlayerTitle", "Captain", "Shown above the player.");
            // With no acceptable values, any double is kept; it is written and read in invariant
            // culture, so the file holds 1.5 in any locale.
            Config.Bind("General", "SwimSpeed", 1.5, "Metres per second.");
            Config.Bind("Controls", "ToggleKey", KeyCode.F5, "Opens the mod's window.");
            Config.Bind("Display", "Theme", "Dark", new ConfigDescription("Colour theme.", new AcceptableValueList<string>("Dark", "Light", "Sea"),
                ModSettingsTags.Section("Display", order: 1)));
            Config.Bind("Display", "UIScale", 1f, new ConfigDescription("Scale of the mod's window.", new AcceptableValueRange<float>(0.5f, 2f),
                ModSettingsTags.Entry(sliderStep: 0.25)));

            // Info.Metadata is the BepInPlugin attribute above, so this GUID is also the name of
            // the .cfg file the entries were saved to. LocalizedName gives null for every language
            // but zh-Hans.
            ModSettingsRegistry.Register(Info.Metadata.GUID, new ModSettingsModOptions
            {
                Name = "Example Mod",
                LocalizedName = () => LocalizationApi.CurrentLanguage == "zh-Hans" ? "示例模组" : null,
                Description = "Shows every kind of setting row.",
                Author = "Example Author",
                Version = "1.0.0",
                NexusModsId = 123,
                ThunderstoreTeam = "Example",
                ThunderstoreModName = "ExampleMod"
            }).ConfigureSection("General", section => section.Order = 0);
        }
    }
}
