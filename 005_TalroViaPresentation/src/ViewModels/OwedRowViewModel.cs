using System;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of either owed card: the party, the outstanding as a <see cref="Money"/> so the page can
/// total by integer addition, and the rendered text parts.
/// <para><paramref name="PartyUid"/> is the party's id, so a row can be re-resolved from its list by id
/// rather than by its displayed text.</para></summary>
[EditionFeature(Feature.Transactions)]
public sealed record OwedRowViewModel(Guid PartyUid, string Name, Money Owed, string Balance, string LastMovement,
    string Terms)
{
    /// <summary>True when the party has credit/payment terms to display.</summary>
    public bool HasTerms => Terms.Length > 0;
}
