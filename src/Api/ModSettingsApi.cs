/*
 * Lets other plugins describe themselves to the settings menu. Register validates the options,
 * builds a ModSettingsRegistration and stores it by plugin GUID under a lock, then raises
 * RefreshRequested so listeners can rebuild. Tags attached to config entries carry per-entry and
 * per-section ordering and slider steps, which ModSettingsOrder reads. A registration's display
 * name and description are resolved on each call: first a localized callback, then the plugin's
 * localization keys, then the plain option text. The Nexus Mods and Thunderstore link builders
 * throw on bad input, and the registration constructor relies on this to check its options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BigWalkLocalizationAPI.Api;

namespace ModSettingsMenu.Api;

/// <summary>
/// Goes in a config entry's description tags. Order sorts the entry within its section and
/// SliderStep overrides the default slider increment. A null value leaves the default in place.
/// </summary>
public sealed class ModSettingsEntryTag
{
    public int? Order { get; set; }

    public double? SliderStep { get; set; }
}

public sealed class ModSettingsModOptions
{
    public string? Name { get; set; }

    public Func<string>? LocalizedName { get; set; }

    public string? Description { get; set; }

    public string? Author { get; set; }

    public string? Version { get; set; }

    public int? NexusModsId { get; set; }

    public string? ThunderstoreTeam { get; set; }

    public string? ThunderstoreModName { get; set; }
}

public sealed class ModSettingsRegistration
{
    /// <summary>
    /// Validation runs before any property is copied, so bad options throw and no registration is
    /// built. The URL builders are called only for their checks and their results are discarded.
    /// Example: NexusModsId = 0 throws ArgumentOutOfRangeException, and a team of "My Team" throws
    /// because of the space.
    /// </summary>
    internal ModSettingsRegistration(string pluginGuid, ModSettingsModOptions? options)
    {
        PluginGuid = pluginGuid ?? throw new ArgumentNullException(nameof(pluginGuid));
        if (options?.NexusModsId is { } nexusId)
        {
            ModSettingsRegistry.GetNexusModsUrl(nexusId);
        }

        var hasThunderstoreTeam = !string.IsNullOrWhiteSpace(options?.ThunderstoreTeam);
        var hasThunderstoreModName = !string.IsNullOrWhiteSpace(options?.ThunderstoreModName);
        // Team and mod name must both be set or both be unset, and whitespace-only counts as
        // unset. Setting only one of them throws.
        if (hasThunderstoreTeam != hasThunderstoreModName)
        {
            throw new ArgumentException("Thunderstore team and mod name must be provided together.", nameof(options));
        }
        if (hasThunderstoreTeam)
        {
            ModSettingsRegistry.GetThunderstoreUrl(options!.ThunderstoreTeam!, options.ThunderstoreModName!);
        }

        Name = options?.Name;
        LocalizedName = options?.LocalizedName;
        Description = options?.Description;
        Author = options?.Author;
        Version = options?.Version;
        NexusModsId = options?.NexusModsId;
        // Only the Thunderstore values are trimmed; whitespace-only values are stored as null.
        ThunderstoreTeam = hasThunderstoreTeam ? options!.ThunderstoreTeam!.Trim() : null;
        ThunderstoreModName = hasThunderstoreModName ? options!.ThunderstoreModName!.Trim() : null;
    }

    public string PluginGuid { get; }

    public string? Name { get; private set; }

    public Func<string>? LocalizedName { get; private set; }

    public string? Description { get; private set; }

    public string? Author { get; private set; }

    public string? Version { get; private set; }

    public int? NexusModsId { get; private set; }

    public string? ThunderstoreTeam { get; private set; }

    public string? ThunderstoreModName { get; private set; }

    /// <summary>
    /// Resolution order: the LocalizedName callback, unless it throws or returns blank text or the
    /// literal key "mod.name"; then the plugin's "mod.name" translation; then Name.
    /// </summary>
    public string GetName()
    {
        if (LocalizedName is not null)
        {
            try
            {
                var localized = LocalizedName();
                if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, "mod.name", StringComparison.Ordinal))
                {
                    return localized;
                }
            }
            catch (Exception exception)
            {
                ModSettingsMenu.Logger?.LogError($"Localized mod name callback failed for {PluginGuid}: {exception}");
            }
        }

        return GetText("mod.name", Name);
    }

    public string? GetDescription()
        => GetText("mod.description", Description);

    /// <summary>
    /// A lookup that returns the key itself is treated as having no translation, and the fallback
    /// is used instead. Example: if "mod.description" comes back unchanged, Description is
    /// returned.
    /// </summary>
    private string? GetText(string key, string? fallback)
    {
        var text = LocalizationApi.For(PluginGuid).GetLocalizedText(key);
        return !string.Equals(text, key, StringComparison.Ordinal) ? text : fallback;
    }
}

/// <summary>
/// Put this on any entry of a section to set that section's order. It takes effect only when
/// Section equals the entry's section name exactly, using ordinal comparison.
/// </summary>
public sealed class ModSettingsSectionTag
{
    public string Section { get; set; } = null!;

    public int? Order { get; set; }
}

public static class ModSettingsTags
{
    public static ModSettingsEntryTag Entry(int? order = null, double? sliderStep = null)
        => new() { Order = order, SliderStep = sliderStep };

    public static ModSettingsSectionTag Section(string section, int? order = null)
        => new() { Section = section, Order = order };
}

public static class ModSettingsRegistry
{
    public const string NexusModsGameUrl = "https://www.nexusmods.com/games/bigwalk";
    public const string ThunderstoreGameUrl = "https://thunderstore.io/c/big-walk/";

    private const string NexusModsModUrlPrefix = "https://www.nexusmods.com/bigwalk/mods/";
    private const string ThunderstoreModUrlPrefix = "https://thunderstore.io/c/big-walk/p/";

    /// <summary>
    /// Guards Registrations; Register, Unregister and TryGet all take this lock before touching the
    /// dictionary.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keyed by plugin GUID ignoring case, so registering the same GUID in different casing
    /// replaces the earlier registration.
    /// </summary>
    private static readonly Dictionary<string, ModSettingsRegistration> Registrations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised after the registrations change. RequestRefresh invokes each subscriber separately.
    /// </summary>
    internal static event Action? RefreshRequested;

    /// <summary>
    /// The last registration for a GUID wins. The registration is built before the lock is taken,
    /// so a validation failure leaves the dictionary untouched. Refresh callbacks run after the
    /// lock is released.
    /// </summary>
    public static ModSettingsRegistration Register(string pluginGuid, ModSettingsModOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(pluginGuid))
        {
            throw new ArgumentException("Plugin GUID cannot be empty.", nameof(pluginGuid));
        }

        var registration = new ModSettingsRegistration(pluginGuid, options);
        lock (Sync)
        {
            Registrations[pluginGuid] = registration;
        }

        RequestRefresh();
        return registration;
    }

    /// <summary>
    /// A blank GUID returns false without touching the dictionary. A refresh is requested only when
    /// an entry was actually removed.
    /// </summary>
    public static bool Unregister(string pluginGuid)
    {
        bool removed;
        lock (Sync)
        {
            removed = !string.IsNullOrWhiteSpace(pluginGuid) && Registrations.Remove(pluginGuid);
        }

        if (removed)
        {
            RequestRefresh();
        }

        return removed;
    }

    /// <summary>
    /// Example: 1234 gives the prefix followed by "1234"; zero or a negative ID throws. Invariant
    /// culture keeps the number's text independent of the game's locale.
    /// </summary>
    public static string GetNexusModsUrl(int nexusModsId)
    {
        if (nexusModsId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nexusModsId), nexusModsId, "Nexus Mods ID must be a positive integer.");
        }

        return NexusModsModUrlPrefix + nexusModsId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both parts are validated, then trimmed and joined with a trailing slash. Example: " Team "
    /// and "Mod_1" give the prefix plus "Team/Mod_1/".
    /// </summary>
    public static string GetThunderstoreUrl(string team, string modName)
    {
        ValidateThunderstoreName(team, nameof(team));
        ValidateThunderstoreName(modName, nameof(modName));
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

    /// <summary>
    /// The delegate is copied first so a concurrent unsubscribe cannot change it mid-loop. Each
    /// subscriber runs in its own try block, so one failure is logged and the others still run.
    /// </summary>
    internal static void RequestRefresh()
    {
        var action = RefreshRequested;
        if (action is null)
        {
            return;
        }

        foreach (var callback in action.GetInvocationList())
        {
            try
            {
                ((Action)callback)();
            }
            catch (Exception exception)
            {
                ModSettingsMenu.Logger?.LogError($"Mod settings refresh callback failed: {exception}");
            }
        }
    }

    /// <summary>
    /// After trimming, only ASCII A–Z, a–z, 0–9 and underscore are allowed. Hyphens, inner spaces
    /// and non-ASCII letters are rejected.
    /// </summary>
    private static void ValidateThunderstoreName(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Thunderstore team and mod names cannot be empty.", paramName);
        }

        var trimmed = value.Trim();
        foreach (var character in trimmed)
        {
            if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '_'))
            {
                throw new ArgumentException("Thunderstore team and mod names may only contain ASCII letters, numbers, and underscores.", paramName);
            }
        }
    }
}
