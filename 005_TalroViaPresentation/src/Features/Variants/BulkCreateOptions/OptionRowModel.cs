using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>One option the panel will make, keep or take away: its values, suggested code and what happens to it.</summary>
/// <param name="Key">The option's values as one key.</param>
/// <param name="Name">The option's values, joined for reading.</param>
/// <param name="Sku">The code suggested for it; empty when none.</param>
/// <param name="Action">What the row says happens to it (new, or the stock typed for it); empty when nothing.</param>
/// <param name="Kind">What becomes of the option.</param>
/// <param name="LeaveOutLabel">The accessible name of the button that leaves it out.</param>
[EditionFeature(Feature.Variants)]
public sealed record OptionRowModel(string Key, string Name, string Sku, string Action, OptionRowKind Kind, string LeaveOutLabel)
{
    /// <summary>Whether the row carries an action line.</summary>
    public bool HasAction => Action.Length > 0;
}
