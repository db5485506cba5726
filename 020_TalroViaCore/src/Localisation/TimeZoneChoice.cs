namespace TalroVia.Core.Localisation;

/// <summary>
/// One selectable time zone, as a list view shows it.
/// </summary>
/// <param name="IanaId">The value stored.</param>
/// <param name="Name">The language-aware display name.</param>
/// <param name="Offset">The time zone's offset the list shows.</param>
/// <param name="Members">The time-zone ids this entry stands for.</param>
public sealed record TimeZoneChoice(
    string IanaId,
    string Name,
    TimeSpan Offset,
    IReadOnlyList<string> Members)
{
    /// <summary>The offset as it reads when one is shown.</summary>
    public string OffsetText => TimeZoneChoices.OffsetText(Offset);
}
