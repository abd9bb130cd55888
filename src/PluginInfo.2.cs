/*
 * Identity constants; the GUID keys this plugin's localization and excludes the plugin from the
 * mod list.
 */
namespace ModSettingsMenu;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "IxtaVex.BigWalk.ModSettingsMenu";
    public const string PLUGIN_NAME = "ModSettingsMenu";
    public const string PLUGIN_VERSION = "1.1.5";
}
