/*
 * Reads layout hints from the tags on config entry descriptions: an order for each section, an
 * order for each entry, and a slider step for each entry. A tag is matched either as this
 * library's own tag type or, by reflection, as any object with public Section, Order or SliderStep
 * properties, so look-alike types from other assemblies also work. Later tags override earlier
 * ones, and anything without a usable order falls back to 1000.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ModSettingsMenu.Api;

namespace ModSettingsMenu.Configuration;

internal static class ModSettingsOrder
{
    private const int DefaultOrder = 1000;

    /// <summary>
    /// Scans every entry in the section and every tag on each one; the last matching tag with an
    /// order wins across the whole section. A reflected tag counts only when its Section string
    /// equals the section name under ordinal, case-sensitive comparison. Example: tags with Order 5
    /// and then Order 2 give 2, and no tags give 1000.
    /// </summary>
    internal static int GetSectionOrder(ModConfig mod, string section)
    {
        int? order = null;

        var entries = mod?.ConfigFile?.Values.ToArray() ?? Array.Empty<ConfigEntryBase>();
        foreach (var entry in entries)
        {
            if (!string.Equals(entry.Definition.Section, section, StringComparison.Ordinal))
            {
                continue;
            }

            var tags = entry.Description?.Tags ?? Array.Empty<object?>();
            foreach (var tag in tags)
            {
                if (tag is ModSettingsSectionTag typed)
                {
                    if (string.Equals(typed.Section, section, StringComparison.Ordinal) && typed.Order.HasValue)
                    {
                        order = typed.Order.Value;
                    }

                    continue;
                }

                if (!string.Equals(ReadString(tag, nameof(ModSettingsSectionTag.Section)), section, StringComparison.Ordinal))
                {
                    continue;
                }

                if (TryReadOrder(tag, out var dynamicOrder))
                {
                    order = dynamicOrder;
                }
            }
        }

        return order ?? DefaultOrder;
    }

    /// <summary>
    /// Reflected tags that carry a Section string are treated as section tags and skipped. Only
    /// Section-less objects with a readable Order set the entry order, and the last one wins.
    /// </summary>
    internal static int GetEntryOrder(ModConfig mod, ConfigEntryBase entry)
    {
        int? order = null;

        var tags = entry.Description?.Tags ?? Array.Empty<object?>();
        foreach (var tag in tags)
        {
            if (tag is ModSettingsEntryTag typed)
            {
                if (typed.Order.HasValue)
                {
                    order = typed.Order.Value;
                }

                continue;
            }

            if (ReadString(tag, nameof(ModSettingsSectionTag.Section)) is not null || !TryReadOrder(tag, out var dynamicOrder))
            {
                continue;
            }

            order = dynamicOrder;
        }

        return order ?? DefaultOrder;
    }

    /// <summary>
    /// Returns null when no tag supplies a step, which lets ConfigValues.GetSliderStep choose the
    /// type's default. The last tag with a step wins, and reflected tags are not filtered by
    /// Section.
    /// </summary>
    internal static double? GetSliderStep(ConfigEntryBase entry)
    {
        double? step = null;
        var tags = entry.Description?.Tags ?? Array.Empty<object?>();
        foreach (var tag in tags)
        {
            if (tag is ModSettingsEntryTag typed)
            {
                if (typed.SliderStep.HasValue)
                {
                    step = typed.SliderStep.Value;
                }

                continue;
            }

            if (TryReadDouble(tag, nameof(ModSettingsEntryTag.SliderStep), out var dynamicStep))
            {
                step = dynamicStep;
            }
        }

        return step;
    }

    /// <summary>
    /// A missing property or null value gives false. Values that convert to int, including numeric
    /// strings, succeed; conversion exceptions are swallowed and give false.
    /// </summary>
    private static bool TryReadOrder(object? value, out int order)
    {
        order = 0;
        var raw = ReadProperty(value, nameof(ModSettingsSectionTag.Order));
        if (raw is null)
        {
            return false;
        }

        try
        {
            order = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadDouble(object? value, string propertyName, out double result)
    {
        result = 0;
        var raw = ReadProperty(value, propertyName);
        if (raw is null)
        {
            return false;
        }

        try
        {
            result = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadString(object? value, string propertyName)
    {
        return ReadProperty(value, propertyName) as string;
    }

    /// <summary>
    /// Only public instance properties are checked. A null tag or a missing property yields null.
    /// </summary>
    private static object? ReadProperty(object? value, string propertyName)
    {
        return value?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value);
    }
}
