/*
 * Constant GUID, display name and version that identify this plugin.
 */
namespace ModSettingsMenu;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "IxtaVex.Sunkenland.ModSettingsMenu";
    public const string PLUGIN_NAME = "ModSettingsMenu";
    public const string PLUGIN_VERSION = "1.3.1";
}
