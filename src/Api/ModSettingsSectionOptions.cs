/*
 * Holds the sort order for one named section, with HasOrder showing whether Order was ever set, so
 * an explicit 0 differs from the unset default.
 */
namespace ModSettingsMenu.Api;

public sealed class ModSettingsSectionOptions
{
    private int _order;

    internal ModSettingsSectionOptions(string section)
    {
        Section = section;
    }

    public string Section { get; }

    public int Order
    {
        get => _order;
        set
        {
            _order = value;
            HasOrder = true;
        }
    }

    internal bool HasOrder { get; private set; }
}
