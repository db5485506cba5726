using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>The money side of one manual pay line — a label, an amount, and a note.</summary>
/// <param name="Label">Whether it was an extra, a payment or a deduction — the audit wording.</param>
/// <param name="Amount">The amount of the line.</param>
/// <param name="Note">Why the line was entered.</param>
[EditionFeature(Feature.Store)]
public sealed record PayLineInput(string Label, Money Amount, string Note = "");
