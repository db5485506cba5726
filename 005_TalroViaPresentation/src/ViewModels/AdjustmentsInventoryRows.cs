using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Sign prefixes sit before digits that were already formatted. The minus is a separate character
/// from the ASCII hyphen, so a hyphen typed elsewhere will not match the rest of the screen.
/// </summary>
public static class SignedFigures
{
    /// <summary>
    /// Plus is shared by quantity and money prefixes, so changing it alters both.
    /// </summary>
    public const string Plus = "+";

    /// <summary>The U+2212 minus the whole screen uses for negative
    /// money and for a corrective that reverses — NOT a hyphen. The
    /// XAML  &#x25BC;-10 literal produced a glyph that read as plus;
    /// this is the one place the character is written (C#).</summary>
    public const string Minus = "−";

    /// <summary>"+4"/"−2" beside the bare figure — the warehouse
    /// trails carry the sign the July 8 rule forbids on stock
    /// COUNTS. Same render contract as the money sign (Shared.axaml
    /// MoneyStyle): a Run inside Text, the ITEM TOTALS singular —
    /// these all share one row layout. StockCountRows deliberately
    /// never calls this.</summary>
    public static string Of(QuantitySign sign, string digits) => sign switch
    {
        QuantitySign.Increase => Plus + digits,
        QuantitySign.Decrease => Minus + digits,
        _ => digits,
    };

    /// <summary>The adjustments grid's value cell — "+8.00"
    /// beside the VALUE header, RM's own sign discipline (+45.00 /
    /// −20.00): any POSITIVE money wears "+" (an increase AND the
    /// fabricated zero-cost carry — a $0 row reads as free stock),
    /// any negative the U+2212 in that one shape, zero bare. Money
    /// is formatter-separated like every other figure. C#, not
    /// DisplayFormat — founder style preference.</summary>
    public static string OfMoney(IValueFormatter formatter, Core.Monetary.Money amount)
    {
        // Only the formatter is checked. The amount's own sign tests decide the prefix.
        ArgumentNullException.ThrowIfNull(formatter);
        string digits = formatter.Amount(amount);
        // Zero and negative amounts come back as the formatter wrote them, so zero stays unsigned.
        // Only a strictly positive amount gets the added "+", for example 8.00 becomes "+8.00".
        // Any negative sign comes from the formatter itself.
        return amount.IsNegative || amount.IsZero ? digits : Plus + digits;
    }
}

/// <summary>
/// The Adjustments screen's honest words in PUBLIC Text forms (the
/// TrialPageText / ReceivingPageText contract). The contract beside
/// ViewModel.Verdict's branch list: a new AdjustmentVerdict member, a
/// new AdjustmentVoidVerdict member, or a new GuardVerdict/ApprovalVerdict
/// member would fall to the otherwise arm here and, silently inside the
/// VM — which touches no Controls — nothing else would fail.
/// </summary>
public static class AdjustmentsPageText
{
    /// <summary>The guard's refusal in its own words: who is missing,
    /// why. (AAO's GuardBanner is private to the orchestration; this is
    /// its presentation counterpart.)</summary>
    public static string Guard(ILocaliser localiser, GuardVerdict verdict)
    {
        // A null localiser throws here before any key is chosen.
        ArgumentNullException.ThrowIfNull(localiser);
        // Any GuardVerdict member not named here, including one added later, falls to VerdictOther
        // without a compile error. Give each new refusal its own arm so it does not surface as the
        // generic message.
        var key = verdict switch
        {
            GuardVerdict.PermissionDenied => AdjustmentsStringKeys.Denied,
            GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
            GuardVerdict.ApprovalRequired => AdjustmentsStringKeys.NotCoordinator,
            // Operator(0)/branding(1) never reach the back office;
            // Allowed/MissingApproval cannot be the blocked verdict.
            _ => AdjustmentsStringKeys.VerdictOther,
        };
        // No tokens are passed, so the guard keys must be plain text without placeholders.
        return localiser.Text(key);
    }

    /// <summary>A broker-gate refusal from the AAO orchestration.</summary>
    public static string BrokerRefusal(
        ILocaliser localiser, ApprovalVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // The approver cases borrow adjustment-screen banner keys, while the requester cases use
        // the shared approval keys. Moving a case between the two changes the text the operator
        // sees.
        var key = verdict switch
        {
            ApprovalVerdict.RefusedUnavailable => ApprovalStringKeys.RefusedUnknown,
            ApprovalVerdict.RefusedRequesterLacksPermission => ApprovalStringKeys.RefusedPermission,
            ApprovalVerdict.RefusedApproverLimitTooLow => ApprovalStringKeys.RefusedLimit,
            ApprovalVerdict.RefusedSelfApproval => ApprovalStringKeys.RefusedSelfApproval,
            ApprovalVerdict.Denied => AdjustmentsStringKeys.BannerUnavailable,
            ApprovalVerdict.RefusedApproverLacksPermission => AdjustmentsStringKeys.BannerRequesterLacks,
            _ => AdjustmentsStringKeys.VerdictOther,
        };
        // The refusal keys are rendered without tokens, so the texts cannot name the requester or
        // the limit.
        return localiser.Text(key);
    }

    /// <summary>The agora's verdict in the operator's tongue — key-first
    /// (THE MODEL API tier 2), the captured token on the lines it refused.</summary>
    public static string Verdict(
        ILocaliser localiser,
        AdjustmentVerdict verdict,
        string product,
        string available = "")
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // Each new AdjustmentVerdict member needs its own arm. Without one it shows the generic
        // VerdictOther text, and nothing else fails.
        var key = verdict switch
        {
            AdjustmentVerdict.RefusedNoLines => AdjustmentsStringKeys.NeedLines,
            AdjustmentVerdict.RefusedReason => AdjustmentsStringKeys.VerdictReason,
            AdjustmentVerdict.RefusedNoNumberingSeries => AdjustmentsStringKeys.VerdictNoSeries,
            AdjustmentVerdict.RefusedUnknownProduct => AdjustmentsStringKeys.VerdictUnknownProduct,
            AdjustmentVerdict.RefusedNothingToMove => AdjustmentsStringKeys.VerdictNothingToMove,
            AdjustmentVerdict.RefusedBatchRequired => AdjustmentsStringKeys.VerdictBatchRequired,
            AdjustmentVerdict.RefusedUnknownBatch => AdjustmentsStringKeys.VerdictUnknownBatch,
            AdjustmentVerdict.RefusedBatchShort => AdjustmentsStringKeys.VerdictBatchShort,
            AdjustmentVerdict.RefusedStockShort => AdjustmentsStringKeys.VerdictStockShort,
            AdjustmentVerdict.RefusedSerialRequired => AdjustmentsStringKeys.VerdictSerialRequired,
            AdjustmentVerdict.RefusedSerialNotInStockHere => AdjustmentsStringKeys.VerdictSerialNotHere,
            AdjustmentVerdict.RefusedSerialIncrease => AdjustmentsStringKeys.SerialIncreaseLine,
            AdjustmentVerdict.RefusedSecondPersonRequired => AdjustmentsStringKeys.VerdictSecondPerson,
            AdjustmentVerdict.RefusedApproverNotEntitled => AdjustmentsStringKeys.BannerApproverNotEntitled,
            _ => AdjustmentsStringKeys.VerdictOther,
        };
        // The "product" and "available" tokens are always passed, even to keys that never use
        // them. A caller that omits available sends an empty string, so a template that names it
        // renders nothing there instead of failing on a missing token.
        return localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = product,
            ["available"] = available,
        });
    }

    /// <summary>The whole-document void verdict: the referenced
    /// instruction's own words, each case distinct — a repeat names the
    /// original's number, stock since moved names the product + live levels.</summary>
    public static string Void(
        ILocaliser localiser, AdjustmentVoidOutcome outcome, string number)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // The outer verdict chooses the key. Only Inverted looks at Inner, because that is the one
        // case where the reversing adjustment was itself refused. Any Inner that is not listed
        // falls back to VoidOther rather than to the adjustment-screen wording.
        var key = outcome.Verdict switch
        {
            AdjustmentVoidVerdict.UnknownDocument => AdjustmentsStringKeys.VoidUnknown,
            AdjustmentVoidVerdict.AlreadyVoided => AdjustmentsStringKeys.VoidAlreadyVoided,
            AdjustmentVoidVerdict.IsItselfAVoid => AdjustmentsStringKeys.VoidIsAVoid,
            AdjustmentVoidVerdict.NoLines => AdjustmentsStringKeys.VoidNoLines,
            AdjustmentVoidVerdict.RefusedByAdjustment => outcome.Inner switch
            {
                AdjustmentVerdict.RefusedBatchShort => AdjustmentsStringKeys.VoidStockMoved,
                AdjustmentVerdict.RefusedStockShort => AdjustmentsStringKeys.VoidStockShort,
                AdjustmentVerdict.RefusedSerialNotInStockHere => AdjustmentsStringKeys.VoidUnitMoved,
                AdjustmentVerdict.RefusedNoNumberingSeries => AdjustmentsStringKeys.VerdictNoSeries,
                _ => AdjustmentsStringKeys.VoidOther,
            },
            AdjustmentVoidVerdict.RefusedReason => AdjustmentsStringKeys.VoidBadReason,
            AdjustmentVoidVerdict.RefusedApproverNotEntitled => AdjustmentsStringKeys.BannerApproverNotEntitled,
            _ => AdjustmentsStringKeys.VoidOther,
        };
        // Only the "number" token is supplied. The product and live stock levels that a
        // stock-moved key may mention are not filled in by this call.
        return localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
            { ["number"] = number });
    }
}

/// <summary>
/// One line of the adjustments grid — every column's DISPLAY TEXT
/// decided upstream (the reporting no-top-projection discipline, slice 118):
/// the localised status+origin form, the value's signed formatted form.
/// Layout/columns/tone stay in the view.
/// </summary>
public sealed record AdjustmentListRowViewModel(
    Guid Uid,
    string Number,
    string Date,
    string Reason,
    string Location,
    string Lines,
    string By,
    string Value,
    /// <summary>The value's sign beyond the amount's own — an ALL-outflow
    /// corrective's sale ORIGIN (money INTO the till, RM's +23.97)
    /// wears +; an inflow's own sign governs the digits it carries
    /// (formatters forbid manual signs — the StockCountRows rule).</summary>
    QuantitySign ValueSign,
    string Approver,
    string Status,
    StatusTone StatusTone,
    bool IsFaded,
    /// <summary>Slim ingest's first-audit sort key —
    /// the dedicated Row precedent (TaxAndDiscountsRow's exact
    /// discipline). LOCAL offset kept.</summary>
    DateTimeOffset At = default);

/// <summary>One line under the expanded adjustment-head row. The
/// change cell's figure + unit are split like every quantity cell (numeral
/// alone, word a Run — the unit-inside-one-figure trap, MEMORY); the value
/// wears the sign the view reads as a Run.</summary>
/// <param name="ChangeSign">RAW: the held unit goes HOME (+) — RM's
/// D.4 discipline, distinct from WaitlistViewModel.Reservation's
/// spec-text-owned shape (that figure carries the magnitude already).</param>
public sealed record AdjustmentDetailLineViewModel(
    string ProductName,
    string Detail,
    string Change,
    string Unit,
    QuantitySign ChangeSign,
    string Value,
    QuantitySign ValueSign,
    /// <summary>The change's own size in CASE rows beside what the cell
    /// leads with — "+36 (3 CASEs)": the block
    /// the line draws when the unit is pieces, the per-case span when it
    /// is already a case unit, empty when no integral canonical pack
    /// count exists (the step's Point Two rule).</summary>
    string ChangePacks = "")
{
    /// <summary>The pack suffix renders only on a real pack count.</summary>
    public bool HasChangePacks => ChangePacks.Length > 0;
}
