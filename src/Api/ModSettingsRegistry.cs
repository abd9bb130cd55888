/*
 * Keeps one process-wide, case-insensitive map from plugin GUID to registration, and builds mod
 * page links for Nexus Mods and Thunderstore. Register and Unregister change the map under a
 * single lock and then call RequestRefresh outside it, so RefreshRequested subscribers never run
 * while the lock is held. TryGet reads the map under the same lock. The link builders check their
 * input and throw argument exceptions before joining strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ModSettingsMenu.Api;

public static class ModSettingsRegistry
{
    public const string NexusModsGameUrl = "https://www.nexusmods.com/sunkenland";
    public const string ThunderstoreGameUrl = "https://thunderstore.io/c/sunkenland/";

    private const string NexusModsModUrlPrefix = "https://www.nexusmods.com/sunkenland/mods/";
    private const string ThunderstoreModUrlPrefix = "https://thunderstore.io/c/sunkenland/p/";

    private static readonly object Sync = new();
    /// <summary>
    /// OrdinalIgnoreCase makes GUIDs that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, ModSettingsRegistration> Registrations = new(StringComparer.OrdinalIgnoreCase);

    internal static event Action? RefreshRequested;

    public static ModSettingsRegistration Register(
        string pluginGuid,
        ModSettingsModOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(pluginGuid))
        {
            throw new ArgumentException("Plugin GUID cannot be empty.", nameof(pluginGuid));
        }

        var registration = new ModSettingsRegistration(pluginGuid, options);
        lock (Sync)
        {
            // Assigning through the indexer replaces an earlier registration with the same GUID
            // instead of throwing, and a refresh is still requested.
            Registrations[pluginGuid] = registration;
        }
        RequestRefresh();
        return registration;
    }

    public static bool Unregister(string pluginGuid)
    {
        bool removed;
        lock (Sync)
        {
            // A null, empty or whitespace GUID returns false before Remove is reached, and a
            // refresh follows only an actual removal.
            removed = !string.IsNullOrWhiteSpace(pluginGuid) && Registrations.Remove(pluginGuid);
        }
        if (removed)
        {
            RequestRefresh();
        }
        return removed;
    }

    public static string GetNexusModsUrl(int nexusModsId)
    {
        if (nexusModsId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nexusModsId),
                nexusModsId,
                "Nexus Mods ID must be a positive integer.");
        }

        // Invariant culture keeps the digits plain, so an ID of 42 appends "42".
        return NexusModsModUrlPrefix + nexusModsId.ToString(CultureInfo.InvariantCulture);
    }

    public static string GetThunderstoreUrl(string team, string modName)
    {
        ValidateThunderstoreName(team, nameof(team));
        ValidateThunderstoreName(modName, nameof(modName));
        // Names are trimmed after validation, so " team_1 " and "Mod" give the prefix followed by
        // "team_1/Mod/".
        return ThunderstoreModUrlPrefix + team.Trim() + "/" + modName.Trim() + "/";
    }

    internal static bool TryGet(string pluginGuid, out ModSettingsRegistration? registration)
    {
        registration = null;
        lock (Sync)
        {
            return !string.IsNullOrWhiteSpace(pluginGuid) && Registrations.TryGetValue(pluginGuid, out registration);
        }
    }

    internal static void RequestRefresh()
    {
        // The delegate is copied to a local so an unsubscribe on another thread cannot null it
        // between the check and the loop.
        var handlers = RefreshRequested;
        if (handlers == null)
        {
            return;
        }

        // Handlers are called one by one so an exception from one is logged and the rest still
        // run.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler).Invoke();
            }
            catch (Exception ex)
            {
                ModSettingsMenu.Log?.LogError($"Mod settings refresh callback failed: {ex}");
            }
        }
    }

    private static void ValidateThunderstoreName(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Thunderstore team and mod names cannot be empty.", paramName);
        }

        var trimmed = value.Trim();
        // Only the trimmed value is checked, so outer spaces pass, while inner spaces, hyphens and
        // non-ASCII letters throw.
        for (int i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
            {
                throw new ArgumentException(
                    "Thunderstore team and mod names may only contain ASCII letters, numbers, and underscores.",
                    paramName);
            }
        }
    }
}
