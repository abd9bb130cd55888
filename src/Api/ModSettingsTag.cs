/*
 * Describes settings tag data and gives factory methods that fill tag objects from optional
 * arguments. Omitted arguments stay null, meaning "not given", and the nullable Order lets a
 * caller tell an unset order from an explicit zero. Entry builds an entry tag with display name,
 * description, order and slider step, and Section builds a section tag.
 */
namespace ModSettingsMenu.Api;

public sealed class ModSettingsSectionTag
{
    public string? Section { get; set; }

    public string? DisplayName { get; set; }

    public int? Order { get; set; }
}

public static class ModSettingsTags
{
    public static ModSettingsEntryTag Entry(
        string? displayName = null,
        string? description = null,
        int? order = null,
        double? sliderStep = null)
    {
        return new ModSettingsEntryTag
        {
            DisplayName = displayName,
            Description = description,
            SliderStep = sliderStep,
            Order = order,
        };
    }

    public static ModSettingsSectionTag Section(
        string section,
        string? displayName = null,
        int? order = null)
    {
        return new ModSettingsSectionTag
        {
            Section = section,
            DisplayName = displayName,
            Order = order,
        };
    }
}
