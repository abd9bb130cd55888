/*
 * Keeps one localizer for this plugin's GUID, built on first use of I18n from a JSON file beside
 * the plugin assembly; Text forwards a key and format arguments to it.
 */
using SunkenlandLocalizationAPI.Api;
using System.IO;
using System.Reflection;

namespace ModSettingsMenu.Localization;

public static class I18n
{
    private const string FileName = "ModSettingsMenu.Localization.json";
    private static readonly ModLocalizer Localizer = Load();

    public static string Text(string key, params object[] args)
    {
        return Localizer.GetLocalizedText(key, args);
    }

    private static ModLocalizer Load()
    {
        var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var localizer = LocalizationApi.For(PluginInfo.PLUGIN_GUID);
        localizer.RegisterJson(Path.Combine(folder, FileName));

        return localizer;
    }

}
