/*
 * Connects BepInEx config entries to the menu's controls. It writes values with an immediate save,
 * resets a whole file to defaults, formats values as invariant-culture text, and maps numeric
 * settings to and from slider positions. A slider has positions 0 through stepCount spanning min
 * to max. GetSliderStep and GetSliderStepCount define that grid, GetSliderStepIndex turns a stored
 * value into a position, and ConvertSliderValue turns a position back into a value of the entry's
 * own type. Acceptable-value lists and ranges are read by reflection from property names, and the
 * setters and reset log exceptions and return false instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace ModSettingsMenu.Configuration;

internal static class ConfigValues
{
    /// <summary>
    /// Any exception from the assignment or the save is logged and reported as false. The explicit
    /// Save writes the file regardless of SaveOnConfigSet.
    /// </summary>
    public static bool TrySetValue(ConfigEntryBase entry, object? value)
    {
        try
        {
            entry.BoxedValue = value;
            entry.ConfigFile.Save();
            return true;
        }
        catch (Exception exception)
        {
            ModSettingsMenu.Logger.LogError($"Failed to save setting {entry.Definition}: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Works like TrySetValue but takes the entry's serialized text form and lets the entry parse
    /// it.
    /// </summary>
    public static bool TrySetSerializedValue(ConfigEntryBase entry, string? value)
    {
        try
        {
            entry.SetSerializedValue(value);
            entry.ConfigFile.Save();
            return true;
        }
        catch (Exception exception)
        {
            ModSettingsMenu.Logger.LogError($"Failed to save setting {entry.Definition}: {exception}");
            return false;
        }
    }

    /// <summary>
    /// SaveOnConfigSet is turned off so the loop does not write the file once per entry; a single
    /// Save follows. The finally block restores the caller's setting even if a reset throws. A
    /// failure partway through leaves the earlier entries already reset.
    /// </summary>
    public static bool TryReset(ConfigFile config)
    {
        var saveOnConfigSet = config.SaveOnConfigSet;

        try
        {
            config.SaveOnConfigSet = false;
            foreach (var entry in config.Values)
            {
                entry.BoxedValue = entry.DefaultValue;
            }

            config.Save();
            return true;
        }
        catch (Exception exception)
        {
            ModSettingsMenu.Logger.LogError($"Failed to restore default settings: {exception}");
            return false;
        }
        finally
        {
            config.SaveOnConfigSet = saveOnConfigSet;
        }
    }

    /// <summary>
    /// Null gives an empty string. IFormattable values such as numbers use invariant culture, so
    /// 1.5 prints as "1.5" in every locale.
    /// </summary>
    public static string FormatValue(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is IFormattable formattable)
        {
            return formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The position is rounded to a whole step, but the last position maps exactly to max, so max
    /// is reachable even when the range does not divide by step. Example: with min 0, max 1, step
    /// 0.3 and stepCount 4, position 2 gives 0.6 and position 4 gives 1. Integral targets are
    /// rounded again before the cast, and unlisted types get the double back.
    /// </summary>
    public static object? ConvertSliderValue(float sliderValue, double min, double max, double step, float stepCount, Type targetType)
    {
        var value = sliderValue >= stepCount ? max : min + (step * Math.Round(sliderValue));
        value = SnapSliderValue(value, min, max, step);

        if (targetType == typeof(float))
        {
            return (float)value;
        }

        if (targetType == typeof(double))
        {
            return value;
        }

        if (targetType == typeof(decimal))
        {
            return (decimal)value;
        }

        if (targetType == typeof(byte))
        {
            return (byte)Math.Round(value);
        }

        if (targetType == typeof(sbyte))
        {
            return (sbyte)Math.Round(value);
        }

        if (targetType == typeof(short))
        {
            return (short)Math.Round(value);
        }

        if (targetType == typeof(ushort))
        {
            return (ushort)Math.Round(value);
        }

        if (targetType == typeof(int))
        {
            return (int)Math.Round(value);
        }

        if (targetType == typeof(uint))
        {
            return (uint)Math.Round(value);
        }

        if (targetType == typeof(long))
        {
            return (long)Math.Round(value);
        }

        if (targetType == typeof(ulong))
        {
            return (ulong)Math.Round(value);
        }

        return value;
    }

    /// <summary>
    /// A positive, finite configured step wins; otherwise integer types step by 1 and other types
    /// by 0.1. The step is capped at the range width, so a 0..0.05 range gets a step of 0.05.
    /// </summary>
    public static double GetSliderStep(Type type, double min, double max, double? configuredStep)
    {
        var step = configuredStep is > 0 && double.IsFinite(configuredStep.Value)
            ? configuredStep.Value
            : IsIntegralType(type) ? 1 : 0.1;

        return Math.Min(step, max - min);
    }

    /// <summary>
    /// A result within 1e-6 of a whole number is taken as exact; otherwise it is rounded up so a
    /// final partial step still reaches max. Example: 0.3/0.1 evaluates to 2.9999999999999996 and
    /// counts as 3, while 1/0.3 = 3.33 becomes 4. The result is kept between 1 and float.MaxValue.
    /// </summary>
    public static float GetSliderStepCount(double min, double max, double step)
    {
        var rawStepCount = (max - min) / step;
        var roundedStepCount = Math.Round(rawStepCount);
        var stepCount = Math.Abs(rawStepCount - roundedStepCount) < 0.000001
            ? roundedStepCount
            : Math.Ceiling(rawStepCount);

        return (float)Math.Max(1, Math.Min(float.MaxValue, stepCount));
    }

    /// <summary>
    /// The inverse of ConvertSliderValue. Any value at or above max sits on the last position;
    /// other values round to the nearest step and are clamped to 0..stepCount. Example: min 0, step
    /// 0.3 and value 0.5 give position 2.
    /// </summary>
    public static float GetSliderStepIndex(object? value, double min, double max, double step, float stepCount)
    {
        var numericValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (numericValue >= max)
        {
            return stepCount;
        }

        var stepIndex = Math.Round((numericValue - min) / step);
        return (float)Math.Max(0, Math.Min(stepCount, stepIndex));
    }

    public static bool IsSliderType(Type type)
    {
        return type == typeof(byte)
            || type == typeof(sbyte)
            || type == typeof(short)
            || type == typeof(ushort)
            || type == typeof(int)
            || type == typeof(uint)
            || type == typeof(long)
            || type == typeof(ulong)
            || type == typeof(float)
            || type == typeof(double)
            || type == typeof(decimal);
    }

    /// <summary>
    /// Decides whether GetSliderStep falls back to a step of 1 or 0.1.
    /// </summary>
    public static bool IsIntegralType(Type type)
    {
        return type == typeof(byte)
            || type == typeof(sbyte)
            || type == typeof(short)
            || type == typeof(ushort)
            || type == typeof(int)
            || type == typeof(uint)
            || type == typeof(long)
            || type == typeof(ulong);
    }

    /// <summary>
    /// Values outside the range clamp to the nearer end. Values inside are pulled onto the min +
    /// k·step grid and clamped again so the result never passes max.
    /// </summary>
    private static double SnapSliderValue(double value, double min, double max, double step)
    {
        if (value <= min)
        {
            return min;
        }

        if (value >= max)
        {
            return max;
        }

        value = min + (Math.Round((value - min) / step) * step);
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Reads an AcceptableValues property by reflection, so any subclass that exposes one as a
    /// sequence works. An empty list counts as having no list.
    /// </summary>
    public static bool TryGetAcceptableValues(AcceptableValueBase? acceptable, out IReadOnlyList<object?> values)
    {
        values = Array.Empty<object?>();
        if (acceptable is null)
        {
            return false;
        }

        var acceptableValues = acceptable.GetType()
            .GetProperty("AcceptableValues")
            ?.GetValue(acceptable) as IEnumerable;
        if (acceptableValues is null)
        {
            return false;
        }

        values = acceptableValues.Cast<object?>().ToList();
        return values.Count > 0;
    }

    /// <summary>
    /// min and max keep 0 and 1 when false is returned. A conversion failure, a non-finite bound,
    /// or min not below max all give false; for example, a 5..5 range is rejected.
    /// </summary>
    public static bool TryGetNumericRange(AcceptableValueBase? acceptable, out double min, out double max)
    {
        min = 0;
        max = 1;
        if (acceptable is null)
        {
            return false;
        }

        var type = acceptable.GetType();
        var minProperty = type.GetProperty("MinValue");
        var maxProperty = type.GetProperty("MaxValue");
        if (minProperty is null || maxProperty is null)
        {
            return false;
        }

        try
        {
            min = Convert.ToDouble(minProperty.GetValue(acceptable), CultureInfo.InvariantCulture);
            max = Convert.ToDouble(maxProperty.GetValue(acceptable), CultureInfo.InvariantCulture);
            return double.IsFinite(min) && double.IsFinite(max) && min < max;
        }
        catch
        {
            return false;
        }
    }
}
