/*
 * Pins down, through xUnit cases, the rules behind the settings menu: how slider values are
 * snapped, stepped and converted per setting type, how acceptable values and numeric ranges are
 * read, and how section order, entry order and slider steps are chosen. The chosen value comes
 * from a registration first, then the last valid description tag, then a default of 1000. Also
 * covered: registry name checks and case-insensitive replacement, refused or partly failing
 * writes, key splitting, and listing other mods. Registry cases share process-wide state, so each
 * one unregisters its GUID at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ModSettingsMenu.Api;
using ModSettingsMenu.Configuration;
using Xunit;

namespace ModSettingsMenu.Tests;

/// <summary>The rules the jobs rest on: slider steps, acceptable values, order, registration, refusals, names.</summary>
public class RuleTests
{
    /// <summary>
    /// A fresh random file name per call keeps bindings from different tests from meeting in one
    /// file.
    /// </summary>
    private static ConfigFile NewConfig() => new ConfigFile(Path.Combine(Path.GetTempPath(), "msm-rules-" + Guid.NewGuid().ToString("N") + ".cfg"), null);

    /// <summary>
    /// Worked cases: 0.38 on a 0.25 grid is 1.52 steps and rounds to 2, giving 0.5. With min 0.5,
    /// 1.6 is 4.4 steps and rounds to 4, giving 1.5. A 0.6 step lands 0.95 on 1.2, which is clamped
    /// to 1. A negative or NaN step falls back to 0.1, so 0.33 becomes 0.3.
    /// </summary>
    [Theory]
    [InlineData(-1f, 0f, 10f, typeof(int), null, 0f)]
    [InlineData(11f, 0f, 10f, typeof(int), null, 10f)]
    [InlineData(0.38f, 0f, 1f, typeof(float), 0.25, 0.5f)]
    [InlineData(1.6f, 0.5f, 2f, typeof(float), 0.25, 1.5f)]
    [InlineData(0.95f, 0f, 1f, typeof(float), 0.6, 1f)]
    [InlineData(2.4f, 1f, 5f, typeof(int), null, 2f)]
    [InlineData(0.33f, 0f, 1f, typeof(float), -1.0, 0.3f)]
    [InlineData(0.33f, 0f, 1f, typeof(float), double.NaN, 0.3f)]
    public void SnapSliderValue_SnapsToTheGridFromMinWithinTheRange(float value, float min, float max, Type type, double? step, float expected)
    {
        Assert.Equal(expected, ConfigValues.SnapSliderValue(value, min, max, type, step), 4);
    }

    [Fact]
    public void SliderStepAndConversion_FollowTheSettingType()
    {
        // A step of 5 on a range one wide comes back as 1, and an infinite step falls back to 0.1.
        // Integer types with no step use 1.
        Assert.Equal(1d, ConfigValues.GetSliderStep(0f, 1f, typeof(float), 5d));
        Assert.Equal(0.1d, ConfigValues.GetSliderStep(0f, 1f, typeof(float), double.PositiveInfinity));
        Assert.Equal(1d, ConfigValues.GetSliderStep(0f, 10f, typeof(long), null));
        // 2.5 becomes 2 and 3.5 becomes 4, which fits rounding half to even. A type with no
        // conversion, such as string, keeps the float unchanged.
        Assert.Equal(2, ConfigValues.ConvertSliderValue(2.5f, typeof(int)));
        Assert.Equal((byte)4, ConfigValues.ConvertSliderValue(3.5f, typeof(byte)));
        Assert.Equal(0.5d, ConfigValues.ConvertSliderValue(0.5f, typeof(double)));
        Assert.Equal(0.5f, ConfigValues.ConvertSliderValue(0.5f, typeof(string)));
        Assert.False(ConfigValues.IsSliderType(typeof(bool)));
    }

    /// <summary>
    /// Exposes the same property names as the library types, but the list is empty and the minimum
    /// is not numeric. Both lookups must refuse it.
    /// </summary>
    private sealed class ForeignValues : AcceptableValueBase
    {
        public List<string> AcceptableValues { get; } = new List<string>();
        public object MinValue => "low";
        public object MaxValue => 3;
        public override object Clamp(object value) => value;
    }

    [Fact]
    public void AcceptableValuesAndRanges_AreReadByPropertyName()
    {
        // Values are found by property name, so only a non-empty list counts. Ranges, null and the
        // empty foreign list are refused.
        Assert.True(ConfigValues.TryGetAcceptableValues(new AcceptableValueList<int>(1, 2, 3), out var values));
        Assert.Equal(new object[] { 1, 2, 3 }, values);
        Assert.False(ConfigValues.TryGetAcceptableValues(new AcceptableValueList<int>(), out _));
        Assert.False(ConfigValues.TryGetAcceptableValues(new AcceptableValueRange<int>(0, 5), out _));
        Assert.False(ConfigValues.TryGetAcceptableValues(null, out _));
        Assert.False(ConfigValues.TryGetAcceptableValues(new ForeignValues(), out _));

        // A range counts only with numeric, finite and distinct ends. Equal ends or an infinite
        // maximum are refused.
        Assert.True(ConfigValues.TryGetNumericRange(new AcceptableValueRange<int>(-2, 10), out var min, out var max));
        Assert.Equal((-2f, 10f), (min, max));
        Assert.False(ConfigValues.TryGetNumericRange(new AcceptableValueRange<float>(5f, 5f), out _, out _));
        Assert.False(ConfigValues.TryGetNumericRange(new AcceptableValueRange<double>(0d, double.PositiveInfinity), out _, out _));
        Assert.False(ConfigValues.TryGetNumericRange(new ForeignValues(), out _, out _));
        Assert.False(ConfigValues.TryGetNumericRange(new AcceptableValueList<int>(1), out _, out _));
    }

    [Fact]
    public void SectionOrder_RegisteredThenLastMatchingTagThenDefault()
    {
        var config = NewConfig();
        // Only tags on entries that sit in the section and name it count, and the last one wins.
        // For A, the 5 from One is overridden by its later tag 3. Three's tag names A but lives in
        // B, so it is ignored. Section B matches nothing and gets 1000.
        config.Bind("A", "One", 1, new ConfigDescription("", null, ModSettingsTags.Section("A", order: 5), new { Section = "A", Order = 3 }));
        config.Bind("A", "Two", 1, new ConfigDescription("", null, ModSettingsTags.Section("A"), new { Section = "B", Order = 8 }));
        config.Bind("B", "Three", 1, new ConfigDescription("", null, ModSettingsTags.Section("A", order: 9)));
        var mod = new ModConfig { ConfigFile = config };

        Assert.Equal(3, ModSettingsOrder.GetSectionOrder(mod, "A"));
        Assert.Equal(1000, ModSettingsOrder.GetSectionOrder(mod, "B"));

        // A registered order beats every tag, even the value 0.
        mod.Registration = ModSettingsRegistry.Register("Test.Order").ConfigureSection("A", section => section.Order = 0);
        Assert.Equal(0, ModSettingsOrder.GetSectionOrder(mod, "A"));
        ModSettingsRegistry.Unregister("Test.Order");
    }

    [Fact]
    public void EntryOrder_SkipsSectionTagsAndReadsForeignOrders()
    {
        var config = NewConfig();
        // The last entry-level Order wins, so typed gets 2. Foreign's section tag is skipped and
        // 2.5 becomes 2. SectionOnly's section tag is skipped and 1e20 does not fit an int, so it
        // falls to 1000.
        var typed = config.Bind("A", "Typed", 1, new ConfigDescription("", null, new { Order = 7 }, ModSettingsTags.Entry(order: 2)));
        var foreign = config.Bind("A", "Foreign", 1, new ConfigDescription("", null, new { Order = 2.5 }, ModSettingsTags.Section("A", order: 4)));
        var sectionOnly = config.Bind("A", "SectionOnly", 1, new ConfigDescription("", null, new { Section = "A", Order = 9 }, new { Order = 1e20 }));
        var mod = new ModConfig { ConfigFile = config };

        Assert.Equal(2, ModSettingsOrder.GetEntryOrder(mod, typed));
        Assert.Equal(2, ModSettingsOrder.GetEntryOrder(mod, foreign));
        Assert.Equal(1000, ModSettingsOrder.GetEntryOrder(mod, sectionOnly));

        mod.Registration = ModSettingsRegistry.Register("Test.Order").ConfigureEntry("A", "Typed", entry => entry.Order = 0);
        Assert.Equal(0, ModSettingsOrder.GetEntryOrder(mod, typed));
        ModSettingsRegistry.Unregister("Test.Order");
    }

    [Fact]
    public void SliderStepMetadata_RegisteredValidStepThenLastValidTag()
    {
        var config = NewConfig();
        // Tags are read in order, and invalid steps (-1 and "x") are ignored. So the last valid
        // one, the string "0.2", wins over the earlier 0.5.
        var entry = config.Bind("A", "Step", 1f, new ConfigDescription("", null,
            ModSettingsTags.Entry(sliderStep: 0.5), new { SliderStep = "0.2" }, new { SliderStep = -1 }, new { SliderStep = "x" }));
        var mod = new ModConfig { ConfigFile = config };

        Assert.Equal(0.2, ModSettingsMetadata.GetSliderStep(mod, entry));

        // A registered step of 0 is invalid and falls through to the tag value. A positive 0.75
        // takes over.
        mod.Registration = ModSettingsRegistry.Register("Test.Step").ConfigureEntry("A", "Step", options => options.SliderStep = 0d);
        Assert.Equal(0.2, ModSettingsMetadata.GetSliderStep(mod, entry));
        mod.Registration.ConfigureEntry("A", "Step", options => options.SliderStep = 0.75);
        Assert.Equal(0.75, ModSettingsMetadata.GetSliderStep(mod, entry));
        ModSettingsRegistry.Unregister("Test.Step");
    }

    [Fact]
    public void Registry_ValidatesNamesAndReplacesByGuidIgnoringCase()
    {
        // A negative id and blank names are rejected with exceptions. A team with only whitespace
        // is refused when a mod name is given.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModSettingsRegistry.GetNexusModsUrl(-3));
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.GetThunderstoreUrl("Team", " "));
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.Register("Test.Case", new ModSettingsModOptions { ThunderstoreTeam = " ", ThunderstoreModName = "Mod" }));
        Assert.Throws<ArgumentException>(() => ModSettingsRegistry.Register("Test.Case").ConfigureSection(" ", null));

        // When both team and mod name are blank, the pair is dropped rather than refused. Team
        // becomes null.
        var blank = ModSettingsRegistry.Register("Test.Case", new ModSettingsModOptions { ThunderstoreTeam = " ", ThunderstoreModName = "" });
        Assert.Null(blank.ThunderstoreTeam);
        // Registering under the same GUID in other casing replaces the earlier record, and the
        // team is trimmed. GetName falls back to Name when LocalizedName throws.
        var second = ModSettingsRegistry.Register("TEST.CASE", new ModSettingsModOptions { Name = "Plain", LocalizedName = () => throw new InvalidOperationException(), ThunderstoreTeam = " Team ", ThunderstoreModName = "Mod" });
        Assert.True(ModSettingsRegistry.TryGet("test.case", out var found));
        Assert.Same(second, found);
        Assert.Equal("Team", found.ThunderstoreTeam);
        Assert.Equal("Plain", found.GetName());

        // Unregister returns false for a blank GUID and for one already removed.
        Assert.False(ModSettingsRegistry.Unregister(" "));
        Assert.True(ModSettingsRegistry.Unregister("Test.Case"));
        Assert.False(ModSettingsRegistry.Unregister("Test.Case"));
    }

    [Fact]
    public void TrySet_RefusesWrongTypesUnlistedValuesAndUnparsableText()
    {
        var config = NewConfig();
        var number = config.Bind("A", "Number", 4, "");
        var listed = config.Bind("A", "Listed", "Dark", new ConfigDescription("", new AcceptableValueList<string>("Dark", "Light")));

        // Each refusal leaves the value as it was: a string for an int entry, a value missing from
        // the list, or unparsable text.
        Assert.False(ConfigValues.TrySetValue(number, "5"));
        Assert.False(ConfigValues.TrySetValue(listed, "Blue"));
        Assert.False(ConfigValues.TrySetSerializedValue(number, "five"));
        Assert.Equal((4, "Dark"), (number.Value, listed.Value));

        // A successful serialized write is also saved, so the file holds the new line.
        Assert.True(ConfigValues.TrySetSerializedValue(number, "6"));
        Assert.Contains("Number = 6", File.ReadAllText(config.ConfigFilePath));

        // A directory now sits at the file's path, so saving fails. The call then reports false,
        // yet the in-memory value has already changed to Light.
        File.Delete(config.ConfigFilePath);
        Directory.CreateDirectory(config.ConfigFilePath);
        Assert.False(ConfigValues.TrySetValue(listed, "Light"));
        Assert.Equal("Light", listed.Value);
    }

    [Theory]
    [InlineData("MaxItemCount", "Max Item Count")]
    [InlineData("UIScale", "UI Scale")]
    [InlineData("HUD_Scale", "HUD Scale")]
    [InlineData("__Odd__name_", "Odd name")]
    [InlineData("Already Spaced", "Already Spaced")]
    [InlineData(" ", " ")]
    public void SplitName_BreaksKeysIntoWords(string key, string expected)
    {
        // SplitName is private and reached by reflection, so renaming it or changing its signature
        // breaks this test. Case changes and underscores become single spaces, and outer
        // underscores are dropped.
        var split = typeof(Runtime.ConfigRows).GetMethod("SplitName", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(expected, split.Invoke(null, new object[] { key }));
    }

    [Fact]
    public void ModConfigs_ListsOtherConfigurableModsByName()
    {
        Game.WithManyMods();
        // A setting is bound on this mod's own plugin so that it is configurable too. The expected
        // list still leaves it out.
        Chainloader.PluginInfos["IxtaVex.Sunkenland.ModSettingsMenu"].Instance.Config.Bind("General", "Own", 1, "");

        var mods = ModConfigs.Load();

        // Results come out sorted by display name: "Example Mod" first, then Mod 01 to Mod 12.
        // Only the first carries a registration.
        Assert.Equal(new[] { "Example Mod" }.Concat(Enumerable.Range(1, 12).Select(i => $"Mod {i:00}")), mods.Select(mod => mod.Info.Metadata.Name));
        Assert.NotNull(mods[0].Registration);
        Assert.Null(mods[1].Registration);
    }
}
