/*
 * Collects every loaded IL2CPP plugin that has a non-empty BepInEx config, sorted by name ignoring
 * case and excluding this plugin itself. Each one is paired with its API registration when one
 * exists. A new list is built on every call, and it is empty when the chainloader has no plugin
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using ModSettingsMenu.Api;

namespace ModSettingsMenu.Configuration;

/// <summary>
/// One row of the menu: the plugin's metadata, the config file the menu edits, and its
/// registration, which can be null.
/// </summary>
public sealed class ModConfig
{
    public BepInEx.PluginInfo Info = null!;
    public ConfigFile ConfigFile = null!;
    public ModSettingsRegistration? Registration;
}

public static class ModConfigs
{
    public static IReadOnlyList<ModConfig> Load()
    {
        var mods = new List<ModConfig>();
        if (IL2CPPChainloader.Instance?.Plugins is null)
        {
            return mods;
        }

        foreach (var info in IL2CPPChainloader.Instance.Plugins.Values
                     .Where(info => info?.Metadata != null)
                     .OrderBy(info => info.Metadata.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            // The comparison ignores case, the same as the registry's keys.
            if (string.Equals(info.Metadata.GUID, PluginInfo.PLUGIN_GUID, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (info.Instance is not BasePlugin plugin || plugin.Config == null || plugin.Config.Values.Count == 0)
            {
                continue;
            }

            mods.Add(new ModConfig
            {
                Info = info,
                ConfigFile = plugin.Config,
                Registration = ModSettingsRegistry.TryGet(info.Metadata.GUID, out var registration) ? registration : null
            });
        }

        return mods;
    }
}
