using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A found sale on the return flow's find step: its number, the meta line, the total and the fields
/// the search matched on.
/// </summary>
public sealed record ReturnReceiptViewModel(
    Guid Uid,
    string Title,
    string Subtitle,
    string TotalText,
    bool IsOutsideReturnWindow,
    string BadgeText,
    IReadOnlyList<ReturnMatchViewModel> Matches,
    bool IsSelected = false)
{
    /// <summary>False for an empty list, so the row can hide the matched-on area.</summary>
    public bool HasMatches => Matches.Count > 0;
}
