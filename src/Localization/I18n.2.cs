/*
 * Supplies this plugin's localized strings. The first access to L builds a localizer for the
 * plugin GUID and loads the JSON file next to the plugin's assembly. Text then formats a key with
 * its arguments through that localizer.
 */
using System.IO;
using System.Reflection;
using BigWalkLocalizationAPI.Api;

namespace ModSettingsMenu.Localization;

public static class I18n
{
    private const string FileName = "ModSettingsMenu.Localization.json";
    private static ModLocalizer? _localizer;

    public static ModLocalizer L => _localizer ??= CreateLocalizer();

    public static string Text(string key, params object[] args)
    {
        return L.GetLocalizedText(key, args);
    }

    private static ModLocalizer CreateLocalizer()
    {
        var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var localizer = LocalizationApi.For(PluginInfo.PLUGIN_GUID);
        localizer.RegisterJson(Path.Combine(directory!, FileName));
        return localizer;
    }
}
