/*
 * Reads, converts and writes BepInEx config values for the settings UI. ConfigValues saves edits
 * to disk, formats values with the invariant culture, and maps numeric entries onto a slider of
 * whole step indices and back. The range or value list for that slider is read by property name
 * from the acceptable-value object. ModConfigs collects the other loaded plugins that expose
 * config entries and attaches any API registration. ModSettingsMetadata and ModSettingsOrder
 * resolve slider step and display order: a registration value wins, and otherwise the last
 * matching description tag is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ModSettingsMenu.Configuration;

internal static class ConfigValues
{
    public static bool TrySetValue(ConfigEntryBase entry, object? value)
    {
        // The value is assigned before Save. If saving throws, the in-memory entry keeps the new
        // value while the method logs and returns false.
        try
        {
            entry.BoxedValue = value;
            entry.ConfigFile.Save();
            return true;
        }
        catch (Exception exception)
        {
            ModSettingsMenu.Log?.LogError($"Failed to save setting {entry.Definition}: {exception}");
            return false;
        }
    }

    public static bool TrySetSerializedValue(ConfigEntryBase entry, string value)
    {
        try
        {
            // Same flow as TrySetValue, but the text is parsed by the entry's own serializer, so a
            // value that cannot be parsed is logged and reported as false.
            entry.SetSerializedValue(value);
            entry.ConfigFile.Save();
            return true;
        }
        catch (Exception exception)
        {
            ModSettingsMenu.Log?.LogError($"Failed to save setting {entry.Definition}: {exception}");
            return false;
        }
    }

    public static string FormatValue(object? value)
    {
        // Uses the invariant culture so 1.5f shows as "1.5" on any system locale; null yields an
        // empty string.
        if (value == null) return string.Empty;
        return value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty
            : value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Whole-number targets go through Math.Round with its default to-even midpoint, so 2.5 becomes
    /// 2. Callers snap first, which hands these casts a whole value already. Unlisted types get the
    /// float back boxed.
    /// </summary>
    public static object ConvertSliderValue(float value, Type targetType)
    {
        if (targetType == typeof(float)) return value;
        if (targetType == typeof(double)) return (double)value;
        if (targetType == typeof(decimal)) return (decimal)value;
        if (targetType == typeof(byte)) return (byte)Math.Round(value);
        if (targetType == typeof(sbyte)) return (sbyte)Math.Round(value);
        if (targetType == typeof(short)) return (short)Math.Round(value);
        if (targetType == typeof(ushort)) return (ushort)Math.Round(value);
        if (targetType == typeof(int)) return (int)Math.Round(value);
        if (targetType == typeof(uint)) return (uint)Math.Round(value);
        if (targetType == typeof(long)) return (long)Math.Round(value);
        if (targetType == typeof(ulong)) return (ulong)Math.Round(value);
        return value;
    }

    public static float SnapSliderValue(float value, float min, float max, Type targetType)
    {
        return SnapSliderValue(value, min, max, targetType, null);
    }

    /// <summary>
    /// Out-of-range input clamps to the nearest end. Otherwise the value rounds to the nearest step
    /// from min. With min 0, max 10, a float entry and no configured step, the step is 0.1 and 3.26
    /// becomes 3.3. With a step of 0.25, 3.3 gives 13.2 steps, which rounds to 13, or 3.25. The
    /// result is clamped again because a step can overshoot max.
    /// </summary>
    public static float SnapSliderValue(float value, float min, float max, Type targetType, double? configuredStep)
    {
        if (value <= min) return min;
        if (value >= max) return max;

        // A configured step is used only when it is positive and finite, and it is capped at the
        // range width. The step selection here must stay identical to GetSliderStep, or indices
        // and snapped values will disagree.
        var step = configuredStep.HasValue &&
                   configuredStep.Value > 0d &&
                   !double.IsNaN(configuredStep.Value) &&
                   !double.IsInfinity(configuredStep.Value)
            ? Math.Min(configuredStep.Value, max - min)
            : IsIntegralType(targetType)
                ? 1d
                : 0.1d;
        var snapped = min + Math.Round(((double)value - min) / step, MidpointRounding.AwayFromZero) * step;
        return (float)Math.Max(min, Math.Min(max, snapped));
    }

    public static double GetSliderStep(float min, float max, Type targetType, double? configuredStep)
    {
        if (configuredStep.HasValue &&
            configuredStep.Value > 0d &&
            !double.IsNaN(configuredStep.Value) &&
            !double.IsInfinity(configuredStep.Value))
        {
            // Capping keeps at least one full step inside the range: a step of 50 on a range from
            // 0 to 10 becomes 10.
            return Math.Min(configuredStep.Value, max - min);
        }

        return IsIntegralType(targetType) ? 1d : 0.1d;
    }

    /// <summary>
    /// Counts how many steps span the range. A ratio within 1e-6 of a whole number is rounded to
    /// absorb float noise. Otherwise the count is rounded up so a short last step still reaches
    /// max: for 0 to 1 with step 0.3, the ratio 3.33 gives 4 steps. A degenerate range or step
    /// gives 1.
    /// </summary>
    public static float GetSliderStepCount(float min, float max, double step)
    {
        if (step <= 0d || max <= min) return 1f;

        var ratio = (max - min) / step;
        var rounded = Math.Round(ratio);
        var count = Math.Abs(ratio - rounded) < 1e-6 ? rounded : Math.Ceiling(ratio);
        if (count < 1d) return 1f;
        return count > float.MaxValue ? float.MaxValue : (float)count;
    }

    /// <summary>
    /// Inverse of GetSliderValue. Values at or beyond max map to stepCount itself, so a short last
    /// step still reaches the end. With 0 to 1, step 0.3 and 4 steps, 0.9 gives index 3 and 1.0
    /// gives index 4.
    /// </summary>
    public static float GetSliderStepIndex(float value, float min, float max, double step, float stepCount)
    {
        if (step <= 0d || stepCount <= 0f || value <= min) return 0f;
        if (value >= max) return stepCount;

        var index = Math.Round((value - min) / step);
        return (float)Math.Max(0d, Math.Min(stepCount, index));
    }

    public static float GetSliderValue(float sliderValue, float min, float max, Type targetType, double step, float stepCount)
    {
        // The last index is pinned to max instead of min + step * index. With the example above,
        // index 4 yields 1.0, not 1.2. Other indices are snapped again to remove float drift.
        var value = sliderValue >= stepCount ? max : min + step * sliderValue;
        return SnapSliderValue((float)value, min, max, targetType, step);
    }

    public static bool IsSliderType(Type type)
    {
        return type == typeof(byte) ||
               type == typeof(sbyte) ||
               type == typeof(short) ||
               type == typeof(ushort) ||
               type == typeof(int) ||
               type == typeof(uint) ||
               type == typeof(long) ||
               type == typeof(ulong) ||
               type == typeof(float) ||
               type == typeof(double) ||
               type == typeof(decimal);
    }

    /// <summary>
    /// Only these types default to a step of 1. Float, double and decimal are slider types but
    /// default to 0.1.
    /// </summary>
    public static bool IsIntegralType(Type type)
    {
        return type == typeof(byte) ||
               type == typeof(sbyte) ||
               type == typeof(short) ||
               type == typeof(ushort) ||
               type == typeof(int) ||
               type == typeof(uint) ||
               type == typeof(long) ||
               type == typeof(ulong);
    }

    public static bool TryGetAcceptableValues(AcceptableValueBase? acceptable, out IReadOnlyList<object> values)
    {
        values = Array.Empty<object>();
        if (acceptable == null) return false;

        // Looks the list up by property name, so any generic acceptable-value type exposing
        // AcceptableValues works without knowing its element type. A missing property, a null
        // value or an empty list all return false.
        var property = AccessTools.FirstProperty(acceptable.GetType(), candidate =>
            string.Equals(candidate.Name, "AcceptableValues", StringComparison.Ordinal));
        if (property?.GetValue(acceptable) is not System.Collections.IEnumerable enumerable) return false;

        values = enumerable.Cast<object>().ToList();
        return values.Count > 0;
    }

    public static bool TryGetNumericRange(AcceptableValueBase? acceptable, out float min, out float max)
    {
        // Defaults of 0 and 1 remain in the outputs when no range is found. A failed conversion
        // can leave min already overwritten, so callers should trust the outputs only when the
        // result is true.
        min = 0f;
        max = 1f;
        if (acceptable == null) return false;

        var type = acceptable.GetType();
        var minProperty = AccessTools.FirstProperty(type, candidate =>
            string.Equals(candidate.Name, "MinValue", StringComparison.Ordinal));
        var maxProperty = AccessTools.FirstProperty(type, candidate =>
            string.Equals(candidate.Name, "MaxValue", StringComparison.Ordinal));
        if (minProperty == null || maxProperty == null) return false;

        try
        {
            min = Convert.ToSingle(minProperty.GetValue(acceptable), CultureInfo.InvariantCulture);
            max = Convert.ToSingle(maxProperty.GetValue(acceptable), CultureInfo.InvariantCulture);
            // Only a finite range with min strictly below max qualifies; an equal minimum and
            // maximum is rejected because the slider would have no width.
            return !float.IsNaN(min) && !float.IsInfinity(min) &&
                   !float.IsNaN(max) && !float.IsInfinity(max) &&
                   min < max;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Populated by ModConfigs.Load, which is why the non-nullable fields start as null!; Registration
/// stays null for mods that never called the API.
/// </summary>
public sealed class ModConfig
{
    public BepInEx.PluginInfo Info = null!;
    public ConfigFile ConfigFile = null!;
    public global::ModSettingsMenu.Api.ModSettingsRegistration? Registration;
}

public static class ModConfigs
{
    public static IReadOnlyList<ModConfig> Load()
    {
        var mods = new List<ModConfig>();
        // The plugin list is copied before iteration and sorted case-insensitively by display
        // name. OrderBy is stable, so equal names keep the dictionary's order.
        foreach (var info in Chainloader.PluginInfos.Values
                     .Where(info => info?.Metadata != null)
                     .OrderBy(info => info.Metadata.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            // Skips this plugin itself so its own config never shows up in its menu.
            if (string.Equals(info.Metadata.GUID, PluginInfo.PLUGIN_GUID, StringComparison.OrdinalIgnoreCase))
                continue;

            // Plugins without a BaseUnityPlugin instance, without a ConfigFile, or with zero
            // entries are left out entirely.
            if (info.Instance is not BaseUnityPlugin plugin ||
                plugin.Config == null ||
                GetConfigEntryCount(plugin.Config) == 0)
            {
                continue;
            }

            mods.Add(new ModConfig
            {
                Info = info,
                ConfigFile = plugin.Config,
                Registration = global::ModSettingsMenu.Api.ModSettingsRegistry.TryGet(info.Metadata.GUID, out var registration)
                    ? registration
                    : null
            });
        }

        return mods;
    }

    private static int GetConfigEntryCount(ConfigFile configFile)
    {
        return configFile.GetConfigEntries().Length;
    }
}

internal static class ModSettingsMetadata
{
    /// <summary>
    /// A registered step wins only if it is positive and finite; otherwise the method falls back to
    /// tags. Tags are read by property name, so any tag type with a SliderStep property counts.
    /// When several tags qualify, the last one wins.
    /// </summary>
    internal static double? GetSliderStep(ModConfig? mod, ConfigEntryBase entry)
    {
        if (mod?.Registration != null &&
            mod.Registration.Entries.TryGetValue(entry.Definition, out var registration) &&
            IsValidStep(registration.SliderStep))
        {
            return registration.SliderStep;
        }

        double? result = null;
        foreach (var tag in entry.Description?.Tags ?? Array.Empty<object>())
        {
            if (TryGetStep(ReadProperty(tag, "SliderStep"), out var step))
                result = step;
        }

        return result;
    }

    private static bool TryGetStep(object? value, out double step)
    {
        step = 0d;
        if (value == null) return false;

        try
        {
            // Uses the invariant culture, so a string tag value like "0.5" converts as well. Text
            // that will not convert, or a value that is zero, negative or non-finite, reports
            // false.
            step = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return IsValidStep(step);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValidStep(double? value)
    {
        return value.HasValue &&
               value.Value > 0d &&
               !double.IsNaN(value.Value) &&
               !double.IsInfinity(value.Value);
    }

    private static object? ReadProperty(object? value, string propertyName)
    {
        if (value == null) return null;
        var property = AccessTools.FirstProperty(value.GetType(), candidate =>
            string.Equals(candidate.Name, propertyName, StringComparison.Ordinal));
        return property?.GetValue(value, null);
    }
}

internal static class ModSettingsOrder
{
    /// <summary>
    /// Returned when no registration or tag sets an order, so ordered items with values below 1000
    /// sort ahead of unordered ones.
    /// </summary>
    private const int DefaultOrder = 1000;

    internal static int GetSectionOrder(ModConfig? mod, string section)
    {
        if (mod?.Registration != null && mod.Registration.Sections.TryGetValue(section, out var registration) && registration.HasOrder)
            return registration.Order;

        int? result = null;
        // Scans every entry in the section, in the config file's entry order. The last matching
        // tag on the last matching entry wins.
        foreach (var entry in mod?.ConfigFile?.GetConfigEntries() ?? Array.Empty<ConfigEntryBase>())
        {
            if (!string.Equals(entry.Definition.Section, section, StringComparison.Ordinal)) continue;

            foreach (var tag in entry.Description?.Tags ?? Array.Empty<object>())
            {
                // A typed section tag for this section ends handling of that tag even when its
                // Order is null, so the by-name fallback below never runs for it.
                if (tag is global::ModSettingsMenu.Api.ModSettingsSectionTag typedSectionTag &&
                    string.Equals(typedSectionTag.Section, section, StringComparison.Ordinal))
                {
                    if (typedSectionTag.Order.HasValue) result = typedSectionTag.Order.Value;
                    continue;
                }

                // Any other tag object counts if it exposes a Section string equal to this section
                // and an Order that converts to int.
                if (string.Equals(ReadString(tag, "Section"), section, StringComparison.Ordinal) &&
                    TryReadOrder(tag, out var order))
                {
                    result = order;
                }
            }
        }

        return result ?? DefaultOrder;
    }

    internal static int GetEntryOrder(ModConfig? mod, ConfigEntryBase entry)
    {
        if (mod?.Registration != null && mod.Registration.Entries.TryGetValue(entry.Definition, out var registration) && registration.HasOrder)
            return registration.Order;

        int? result = null;
        foreach (var tag in entry.Description?.Tags ?? Array.Empty<object>())
        {
            if (tag is global::ModSettingsMenu.Api.ModSettingsEntryTag typedEntryTag)
            {
                if (typedEntryTag.Order.HasValue) result = typedEntryTag.Order.Value;
                continue;
            }

            // Section tags are skipped so a section's order never becomes an entry's order.
            if (tag is global::ModSettingsMenu.Api.ModSettingsSectionTag) continue;

            // ReadString returns null both when there is no Section property and when it is null
            // or not a string; any of these lets a convertible Order apply to the entry.
            if (ReadString(tag, "Section") == null && TryReadOrder(tag, out var order))
                result = order;
        }

        return result ?? DefaultOrder;
    }

    private static bool TryReadOrder(object value, out int order)
    {
        order = 0;
        var orderValue = ReadProperty(value, "Order");
        if (orderValue == null) return false;

        try
        {
            // Fractional numbers are rounded to even and numeric strings are parsed; out-of-range
            // or unconvertible values make the tag count as having no order.
            order = Convert.ToInt32(orderValue, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadString(object value, string propertyName)
    {
        return ReadProperty(value, propertyName) as string;
    }

    private static object? ReadProperty(object? value, string propertyName)
    {
        if (value == null) return null;
        var property = AccessTools.FirstProperty(value.GetType(), candidate =>
            string.Equals(candidate.Name, propertyName, StringComparison.Ordinal));
        return property?.GetValue(value, null);
    }
}
