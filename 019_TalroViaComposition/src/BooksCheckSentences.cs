using TalroVia.Application.Finance;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Composition;

/// <summary>
/// The books check's report in words, for the status chip's tip, the check's notice and the money
/// statements' tie lines: a one-line summary of what disagrees, the findings one by one, and the
/// notes that are no finding (an account below zero).
/// </summary>
internal static class BooksCheckSentences
{
    /// <summary>How many findings are named one by one before the rest are counted as more.</summary>
    private const int Named = 5;

    /// <summary>Every kind of disagreement with a count, in the report's order: "Receivables (2), Inventory (1)".</summary>
    public static string Summary(BooksIntegrityReport report, ILocaliser language, IValueFormatter formatter, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(report);
        return string.Join(", ", report.Totals
            .Where(total => total.Value > 0)
            .OrderBy(total => total.Key)
            .Select(total => language.Text(KeyOf(total.Key)) + " (" + formatter.Count(total.Value) + ")"));
    }

    /// <summary>The notes that go beside a verdict, clean or not: each account whose balance is below zero.</summary>
    public static IReadOnlyList<string> Notes(BooksIntegrityReport report, ILocaliser language, IValueFormatter formatter, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(report);
        return
        [
            .. (report.AccountsBelowZero ?? []).Select(account =>
                language.Text(BooksCheckStringKeys.NoteAccountBelowZero) + ": " + account.Name + " "
                + formatter.Amount(Money.FromScaledUnits(account.BalanceScaled, currency))),
        ];
    }

    /// <summary>
    /// The findings one by one (what disagrees, on which entry, the recorded figure and what its rows
    /// add up to), the first few only with the rest counted, then the notes.
    /// </summary>
    public static IEnumerable<string> Describe(BooksIntegrityReport report, ILocaliser language, IValueFormatter formatter, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(report);
        foreach (var finding in report.Findings.Take(Named))
        {
            yield return language.Text(KeyOf(finding.Discrepancy)) + ": " + finding.SubjectNumber + " "
                + Figure(finding.Kind, finding.Expected, formatter, currency) + " / "
                + Figure(finding.Kind, finding.Found, formatter, currency);
        }

        if (report.Findings.Count > Named)
        {
            yield return language.Text(BooksCheckStringKeys.More) + " (" + formatter.Count(report.Findings.Count - Named) + ")";
        }

        foreach (var note in Notes(report, language, formatter, currency))
        {
            yield return note;
        }
    }

    /// <summary>A finding's figure: money in the base currency, a quantity from its scaled units.</summary>
    private static string Figure(BooksFigureKind kind, long scaled, IValueFormatter formatter, Currency currency) =>
        kind == BooksFigureKind.Money
            ? formatter.Amount(Money.FromScaledUnits(scaled, currency))
            : formatter.Number(scaled / Quantity.ScaleFactor, 6);

    /// <summary>The words for each kind of disagreement.</summary>
    private static ResourceKey KeyOf(BooksDiscrepancy discrepancy) => discrepancy switch
    {
        BooksDiscrepancy.DocumentDoesNotBalance => BooksCheckStringKeys.FindingUnbalanced,
        BooksDiscrepancy.ReceivablesDisagreeWithKhata => BooksCheckStringKeys.FindingReceivables,
        BooksDiscrepancy.PayablesDisagreeWithSuppliers => BooksCheckStringKeys.FindingPayables,
        BooksDiscrepancy.StoreCreditDisagreesWithVouchers => BooksCheckStringKeys.FindingStoreCredit,
        BooksDiscrepancy.InventoryDisagreesWithStock => BooksCheckStringKeys.FindingInventory,
        BooksDiscrepancy.BatchDisagreesWithLedger => BooksCheckStringKeys.FindingBatch,
        BooksDiscrepancy.SerialDisagreesWithLedger => BooksCheckStringKeys.FindingSerial,
        BooksDiscrepancy.PaymentLegsDisagree => BooksCheckStringKeys.FindingPaymentLegs,
        BooksDiscrepancy.DocumentHasNoPostings => BooksCheckStringKeys.FindingNoPostings,
        BooksDiscrepancy.SessionExpectedCashDisagrees => BooksCheckStringKeys.FindingSession,
        BooksDiscrepancy.DeviceStockDisagreesWithUnits => BooksCheckStringKeys.FindingDeviceCount,
        BooksDiscrepancy.TradeInClearingNotZero => BooksCheckStringKeys.FindingTradeInClearing,
        _ => BooksCheckStringKeys.FindingUnbalanced,
    };
}
