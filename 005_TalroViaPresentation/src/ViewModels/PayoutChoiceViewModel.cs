using System;
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line in the trade-in panel's payout destination dropdown.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public sealed record PayoutChoiceViewModel(Guid Uid, string Name, bool IsSelected, string AccountLabel = "")
{
    /// <summary>
    /// An empty label means no account label, so the label is hidden rather than shown blank.
    /// </summary>
    public bool HasAccountLabel => AccountLabel.Length > 0;
}
