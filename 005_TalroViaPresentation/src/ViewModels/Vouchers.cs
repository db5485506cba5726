using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the voucher list: what was issued, what has been used and what is left,
/// together with the holder, the end date and the status.
/// </summary>
[EditionFeature(Feature.Vouchers)]
public sealed record VoucherRowViewModel(
    Guid Uid,
    string Number,
    string When,
    string HolderName,
    string HolderLine,
    bool HasHolder,
    string Issued,
    string Used,
    string Left,
    bool HasLeft,
    string Ends,
    string Status,
    StatusTone StatusTone)
{
    /// <summary>
    /// Inverse of HasHolder, so a view can show the no-holder placeholder by binding directly,
    /// without needing a negating converter.
    /// </summary>
    public bool HasNoHolder => !HasHolder;
}

/// <summary>One movement on a voucher. <see cref="Document"/> is the number of the
/// document it went against.</summary>
[EditionFeature(Feature.Vouchers)]
public sealed record VoucherEntryRowViewModel(
    string When,
    string What,
    string Detail,
    string Document,
    string Amount,
    string Left)
{
    /// <summary>
    /// Assumes Detail is never null; a null Detail would throw here rather than hide the detail
    /// line.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
}
