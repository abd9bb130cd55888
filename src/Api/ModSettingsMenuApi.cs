/*
 * Holds the options other plugins attach to their settings. Mod-level details are checked once in
 * the constructor. Section and entry options are created on first request and then reused. Callers
 * chain ConfigureSection and ConfigureEntry; each edits the stored options in place through a
 * callback and then asks ModSettingsRegistry for a refresh. Sections and entries are exposed only
 * as read-only dictionaries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ModSettingsMenu.Api;

public sealed class ModSettingsEntryOptions
{
    /// <summary>
    /// Backing value for Order. A default of 0 is not treated as a chosen order, which is why
    /// HasOrder is tracked separately.
    /// </summary>
    private int _order;

    internal ModSettingsEntryOptions(ConfigDefinition definition)
    {
        Definition = definition;
    }

    public ConfigDefinition Definition { get; }
    public double? SliderStep { get; set; }
    public int Order
    {
        get => _order;
        // Any assignment, even Order = 0, marks the order as explicit, and HasOrder is never
        // cleared. From then on ModSettingsOrder uses this value instead of reading tags.
        set
        {
            _order = value;
            HasOrder = true;
        }
    }
    internal bool HasOrder { get; private set; }
}

public sealed class ModSettingsEntryTag
{
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public double? SliderStep { get; set; }
    public int? Order { get; set; }
}

public sealed class ModSettingsModOptions
{
    public string? Name { get; set; }
    public Func<string?>? LocalizedName { get; set; }
    public string? Description { get; set; }
    public string? Author { get; set; }
    public string? Version { get; set; }
    public int? NexusModsId { get; set; }
    public string? ThunderstoreTeam { get; set; }
    public string? ThunderstoreModName { get; set; }
}

public sealed class ModSettingsRegistration
{
    private readonly Dictionary<string, ModSettingsSectionOptions> _sections =
        new(StringComparer.Ordinal);
    private readonly Dictionary<ConfigDefinition, ModSettingsEntryOptions> _entries =
        new();

    internal ModSettingsRegistration(string pluginGuid, ModSettingsModOptions? options)
    {
        PluginGuid = pluginGuid ?? throw new ArgumentNullException(nameof(pluginGuid));
        if (options?.NexusModsId is { } nexusModsId)
            ModSettingsRegistry.GetNexusModsUrl(nexusModsId);
        // Whitespace-only values count as missing. Team and mod name must be both present or both
        // absent: team "Foo" with a blank mod name throws ArgumentException before any property is
        // assigned.
        var hasThunderstoreTeam = !string.IsNullOrWhiteSpace(options?.ThunderstoreTeam);
        var hasThunderstoreModName = !string.IsNullOrWhiteSpace(options?.ThunderstoreModName);
        if (hasThunderstoreTeam != hasThunderstoreModName)
            throw new ArgumentException("Thunderstore team and mod name must be provided together.", nameof(options));
        if (hasThunderstoreTeam)
            ModSettingsRegistry.GetThunderstoreUrl(options!.ThunderstoreTeam!, options.ThunderstoreModName!);
        Name = options?.Name;
        LocalizedName = options?.LocalizedName;
        Description = options?.Description;
        Author = options?.Author;
        Version = options?.Version;
        NexusModsId = options?.NexusModsId;
        // Thunderstore values are stored trimmed; the other text options are kept exactly as
        // given.
        ThunderstoreTeam = hasThunderstoreTeam ? options!.ThunderstoreTeam!.Trim() : null;
        ThunderstoreModName = hasThunderstoreModName ? options!.ThunderstoreModName!.Trim() : null;
    }

    public string PluginGuid { get; }
    public string? Name { get; private set; }
    public Func<string?>? LocalizedName { get; private set; }
    public string? Description { get; private set; }
    public string? Author { get; private set; }
    public string? Version { get; private set; }
    public int? NexusModsId { get; private set; }
    public string? ThunderstoreTeam { get; private set; }
    public string? ThunderstoreModName { get; private set; }
    public IReadOnlyDictionary<string, ModSettingsSectionOptions> Sections => _sections;
    public IReadOnlyDictionary<ConfigDefinition, ModSettingsEntryOptions> Entries => _entries;

    /// <summary>
    /// Falls back to Name when no delegate is set, when it returns null or whitespace, or when it
    /// throws. A failing delegate therefore never raises an exception to the caller.
    /// </summary>
    public string? GetName()
    {
        if (LocalizedName is null)
            return Name;

        try
        {
            var value = LocalizedName();
            return string.IsNullOrWhiteSpace(value) ? Name : value;
        }
        catch
        {
            return Name;
        }
    }

    public ModSettingsRegistration ConfigureSection(string section, Action<ModSettingsSectionOptions>? configure)
    {
        if (string.IsNullOrWhiteSpace(section))
            throw new ArgumentException("Section cannot be empty.", nameof(section));

        // Names are matched exactly and case-sensitively. A repeated call reuses the same options
        // object, so each callback builds on earlier ones.
        if (!_sections.TryGetValue(section, out var options))
        {
            options = new ModSettingsSectionOptions(section);
            _sections.Add(section, options);
        }

        configure?.Invoke(options);
        ModSettingsRegistry.RequestRefresh();
        return this;
    }

    public ModSettingsRegistration ConfigureEntry(string section, string key, Action<ModSettingsEntryOptions>? configure)
    {
        // Lands on the same stored options as the definition overload, because the dictionary
        // compares ConfigDefinition by section and key.
        return ConfigureEntry(new ConfigDefinition(section, key), configure);
    }

    public ModSettingsRegistration ConfigureEntry(ConfigDefinition definition, Action<ModSettingsEntryOptions>? configure)
    {
        if (definition == null)
            throw new ArgumentNullException(nameof(definition));

        if (!_entries.TryGetValue(definition, out var options))
        {
            options = new ModSettingsEntryOptions(definition);
            _entries.Add(definition, options);
        }

        // A refresh is requested even when configure is null, so a bare call still registers the
        // entry.
        configure?.Invoke(options);
        ModSettingsRegistry.RequestRefresh();
        return this;
    }
}
