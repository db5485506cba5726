/*
 * Lists the resource keys for the duration picker as static readonly fields, each built once from
 * a dotted name. They cover the preset ranges, the from and to bounds, month navigation, the
 * Escape and Enter hints and the range joiner. Most names begin with duration-picker and use
 * hyphens. Four presets are instead named under reports.host with underscores, so their text comes
 * from the entry of that name rather than from one under the picker's own prefix.
 */
namespace TalroVia.Presentation.Localisation;

public static class DurationPickerStringKeys
{
    public static readonly ResourceKey Name = ResourceKey.For("duration-picker.name");
    public static readonly ResourceKey FieldAccessibleName = ResourceKey.For("duration-picker.field.accessible-name");
    public static readonly ResourceKey PresetsName = ResourceKey.For("duration-picker.presets.name");
    public static readonly ResourceKey PresetToday = ResourceKey.For("duration-picker.preset.today");
    public static readonly ResourceKey PresetYesterday = ResourceKey.For("duration-picker.preset.yesterday");
    public static readonly ResourceKey PresetThisWeek = ResourceKey.For("duration-picker.preset.this-week");
    public static readonly ResourceKey PresetLast7Days = ResourceKey.For("duration-picker.preset.last-7-days");
    public static readonly ResourceKey PresetLast30Days = ResourceKey.For("duration-picker.preset.last-30-days");
    public static readonly ResourceKey PresetThisMonth = ResourceKey.For("duration-picker.preset.this-month");
    public static readonly ResourceKey PresetPreviousMonth = ResourceKey.For("duration-picker.preset.previous-month");
    public static readonly ResourceKey AnyDate = ResourceKey.For("duration-picker.any-date");
    public static readonly ResourceKey PresetCustom = ResourceKey.For("duration-picker.preset.custom");

    /// <summary>
    /// A new preset has to follow one of the two spellings on purpose. The string passed to
    /// ResourceKey.For is the only link to its entry, and the compiler does not catch a mismatch.
    /// </summary>
    public static readonly ResourceKey PresetLastWeek = ResourceKey.For("reports.host.preset.last_week");
    public static readonly ResourceKey PresetThisQuarter = ResourceKey.For("reports.host.preset.this_quarter");
    public static readonly ResourceKey PresetThisYear = ResourceKey.For("reports.host.preset.this_year");
    public static readonly ResourceKey PresetLastYear = ResourceKey.For("reports.host.preset.last_year");

    public static readonly ResourceKey From = ResourceKey.For("duration-picker.from");
    public static readonly ResourceKey To = ResourceKey.For("duration-picker.to");
    /// <summary>
    /// FromName and ToName add a .name segment to the From and To names, the same pattern that
    /// FieldAccessibleName follows. This keeps each bound's visible label and its name as separate
    /// entries, so either can change without the other.
    /// </summary>
    public static readonly ResourceKey FromName = ResourceKey.For("duration-picker.from.name");
    public static readonly ResourceKey ToName = ResourceKey.For("duration-picker.to.name");
    public static readonly ResourceKey Days = ResourceKey.For("duration-picker.days");
    public static readonly ResourceKey ChooseLastDay = ResourceKey.For("duration-picker.choose-last-day");
    public static readonly ResourceKey ComparedWith = ResourceKey.For("duration-picker.compared-with");
    public static readonly ResourceKey InvalidDate = ResourceKey.For("duration-picker.invalid-date");
    public static readonly ResourceKey Cancel = ResourceKey.For("duration-picker.cancel");
    public static readonly ResourceKey Apply = ResourceKey.For("duration-picker.apply");
    public static readonly ResourceKey KeyEscape = ResourceKey.For("duration-picker.key.escape");

    /// <summary>
    /// What Enter does in this window — it is waiting for a bound, and has a date it could name.
    /// Said where the acting happens, under the heading; the grid's twin is "Open day".
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("duration-picker.key.enter");

    public static readonly ResourceKey PreviousMonth = ResourceKey.For("duration-picker.month.previous");
    public static readonly ResourceKey NextMonth = ResourceKey.For("duration-picker.month.next");
    /// <summary>
    /// The field name differs from its key, whose last segment is range, so a search for the key
    /// text finds this field only by that segment.
    /// </summary>
    public static readonly ResourceKey RangeJoiner = ResourceKey.For("duration-picker.range");
}
