using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The <c>stf.pay.share.</c> strings used to share a salary slip: the message and its lines,
/// the button on the payslip's action strip, the dialog where the number is entered, and the
/// word each outcome is reported with.
/// </summary>
[EditionFeature(Feature.ShopStaff)]
public static class PayslipShareStringKeys
{
    /// <summary>The message's body.</summary>
    public static readonly ResourceKey Message = ResourceKey.For("stf.pay.share.message");
    /// <summary>A line of the slip, its label leading and its figure closing.</summary>
    public static readonly ResourceKey Line = ResourceKey.For("stf.pay.share.line");
    /// <summary>A line that takes something off the slip.</summary>
    public static readonly ResourceKey LineMinus = ResourceKey.For("stf.pay.share.line_minus");
    /// <summary>The net's wording when the pay was made in full.</summary>
    public static readonly ResourceKey NetPaid = ResourceKey.For("stf.pay.share.net_paid");
    /// <summary>The net's wording when the pay is made later.</summary>
    public static readonly ResourceKey NetLater = ResourceKey.For("stf.pay.share.net_later");
    /// <summary>The wording beside a zero net.</summary>
    public static readonly ResourceKey NetNone = ResourceKey.For("stf.pay.share.net_none");
    /// <summary>The balance words: what is still owed, what stands as advance, what stands as loan,
    /// or that nothing is left.</summary>
    public static readonly ResourceKey BalanceOwed = ResourceKey.For("stf.pay.share.balance_owed");
    /// <summary>
    /// Only one balance word fits a slip: owed, advance, loan, or clear when nothing is left.
    /// </summary>
    public static readonly ResourceKey BalanceAdvance = ResourceKey.For("stf.pay.share.balance_advance");
    public static readonly ResourceKey BalanceLoan = ResourceKey.For("stf.pay.share.balance_loan");
    public static readonly ResourceKey BalanceClear = ResourceKey.For("stf.pay.share.balance_clear");

    /// <summary>The send beside the payslip's print and close actions.</summary>
    public static readonly ResourceKey Button = ResourceKey.For("stf.pay.share.button");
    /// <summary>The share dialog's headline.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("stf.pay.share.title");
    /// <summary>
    /// The dialog's question, and the form used after a bad number.
    /// </summary>
    public static readonly ResourceKey Question = ResourceKey.For("stf.pay.share.question");
    public static readonly ResourceKey QuestionBad = ResourceKey.For("stf.pay.share.question_bad");
    /// <summary>
    /// The field where the phone number is entered.
    /// </summary>
    public static readonly ResourceKey NumberLabel = ResourceKey.For("stf.pay.share.number_label");
    public static readonly ResourceKey NumberHint = ResourceKey.For("stf.pay.share.number_hint");
    /// <summary>
    /// Opens the message with the number filled in; Opened and NotOpened report the outcome.
    /// </summary>
    public static readonly ResourceKey Open = ResourceKey.For("stf.pay.share.open");
    /// <summary>
    /// Closes the share dialog without sending.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("stf.pay.share.cancel");

    // The outcome of a send, and why one was refused.
    public static readonly ResourceKey Opened = ResourceKey.For("stf.pay.share.opened");
    /// <summary>
    /// The message could not be opened.
    /// </summary>
    public static readonly ResourceKey NotOpened = ResourceKey.For("stf.pay.share.not_opened");
    /// <summary>
    /// A number that fails the format check, as opposed to one left empty.
    /// </summary>
    public static readonly ResourceKey BadNumber = ResourceKey.For("stf.pay.share.bad_number");
    public static readonly ResourceKey NumberRequired = ResourceKey.For("stf.pay.share.number_required");
    /// <summary>
    /// A voided payslip may not be shared.
    /// </summary>
    public static readonly ResourceKey RefusedVoided = ResourceKey.For("stf.pay.share.refused_voided");
    /// <summary>
    /// A refusal with no wording of its own.
    /// </summary>
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("stf.pay.share.refused_unknown");

    /// <summary>The dialog's labels by the name the dialog asks for them under.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["button"] = Button,
        ["number_label"] = NumberLabel,
        ["number_hint"] = NumberHint,
        ["open"] = Open,
        ["cancel"] = Cancel,
        ["required"] = CommonStringKeys.Required,
    };
}
