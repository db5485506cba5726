using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One line of the statement.</summary>
/// <param name="IsMoneyOut">Whether the line took money out of the shop's till.</param>
/// <param name="LoanCaption">A loan echo beneath the line, when the line moved a staff loan balance.</param>
/// <param name="IsMuted">The balance-clear divider row — words only.</param>
/// <param name="PayslipUid">The pay slip the line opens; <see cref="Guid.Empty"/> when there is none.</param>
/// <param name="DocumentOpens">Whether the line's document opens its own screen when clicked.</param>
/// <param name="SortAt">When the line happened, used for ordering only.</param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record StatementLineRowViewModel(
    string When,
    string What,
    string Document,
    string Earned,
    string Paid,
    bool IsMoneyOut,
    string After,
    BalanceDirection AfterDirection,
    string LoanCaption,
    bool IsMuted = false,
    Guid PayslipUid = default,
    bool DocumentOpens = false,
    DateTimeOffset SortAt = default)
{
    /// <summary>
    /// Inverse flags let the view bind either state without a converter.
    /// </summary>
    public bool DocumentIsPlain => !DocumentOpens;

    /// <summary>
    /// An empty document string means no document; the strings are expected never to be null.
    /// </summary>
    public bool HasDocument => Document.Length > 0;

    public bool HasLoanCaption => LoanCaption.Length > 0;

    /// <summary>
    /// Lines that did not take money out of the till show the paid figure plainly.
    /// </summary>
    public bool IsPlainPaid => !IsMoneyOut;

    /// <summary>
    /// A muted row is the balance-clear divider, so only unmuted rows are treated as real lines.
    /// </summary>
    public bool IsLine => !IsMuted;
}
