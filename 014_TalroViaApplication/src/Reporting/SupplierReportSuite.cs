/*
 * Holds one supplier report result: a verdict, the row lists for each report kind, and totals and
 * flags set through init properties. The nullable row lists are read through accessors that turn
 * null into an empty list. NeedsSupplier and Withheld build empty suites whose verdict explains
 * why no data came back, so callers check IsAvailable before trusting the rows.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

[EditionFeature(Feature.PurchaseOrders)]
public readonly record struct SupplierReportSuite(
    SupplierReportVerdict Verdict,
    SupplierReport Report,
    ReportRange Range,
    IReadOnlyList<SupplierPurchaseRow>? Purchases,
    IReadOnlyList<SupplierPaymentReportRow>? Payments,
    IReadOnlyList<PayablesAgeingRow>? Ageing,
    IReadOnlyList<SupplierStatementLine>? Statement,
    IReadOnlyList<ProductPurchaseRow>? ProductHistory,
    IReadOnlyList<PurchaseReturnReportRow>? Returns,
    int RowCount,
    Money Total,
    bool Truncated,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Defaults to an empty array, but an object initializer can still assign null, which is why
    /// OrderRows below guards it again.
    /// </summary>
    public IReadOnlyList<SupplierOrderRow> Orders { get; init; } = Array.Empty<SupplierOrderRow>();

    public SupplierStatementBook? Book { get; init; }

    public SupplierFigures Figures { get; init; } = SupplierFigures.None;

    public ProductPurchaseRow? BiggestRise { get; init; }

    public SupplierPurchaseRow? PurchaseTotals { get; init; }

    public PayablesAgeingRow? AgeingTotals { get; init; }

    public bool NarrowedToLines { get; init; }

    public bool NarrowedByShelf { get; init; }

    /// <summary>
    /// Each of these row accessors returns an empty list in place of null, so a suite built without
    /// a given report kind can still be enumerated.
    /// </summary>
    public IReadOnlyList<SupplierPurchaseRow> PurchaseRows => Purchases ?? Array.Empty<SupplierPurchaseRow>();

    public IReadOnlyList<SupplierPaymentReportRow> PaymentRows => Payments ?? Array.Empty<SupplierPaymentReportRow>();

    public IReadOnlyList<PayablesAgeingRow> AgeingRows => Ageing ?? Array.Empty<PayablesAgeingRow>();

    public IReadOnlyList<SupplierStatementLine> StatementRows => Statement ?? Array.Empty<SupplierStatementLine>();

    public IReadOnlyList<ProductPurchaseRow> ProductRows => ProductHistory ?? Array.Empty<ProductPurchaseRow>();

    public IReadOnlyList<PurchaseReturnReportRow> ReturnRows => Returns ?? Array.Empty<PurchaseReturnReportRow>();

    public IReadOnlyList<SupplierOrderRow> OrderRows => Orders ?? Array.Empty<SupplierOrderRow>();

    /// <summary>
    /// Falls back to SupplierFigures.None if an initializer has set Figures to null.
    /// </summary>
    public SupplierFigures Numbers => Figures ?? SupplierFigures.None;

    public bool IsAvailable => Verdict == SupplierReportVerdict.Reported;

    /// <summary>
    /// True only for a suite that was actually reported and has zero rows. A refused suite also has
    /// zero rows, but IsAvailable is false for it, so it never counts as an empty period.
    /// </summary>
    public bool NothingHappened => IsAvailable && RowCount == 0;

    public static SupplierReportSuite NeedsSupplier(SupplierReport report, ReportRange range, Currency currency) =>
        Without(SupplierReportVerdict.SupplierRequired, report, range, currency);

    public static SupplierReportSuite Withheld(SupplierReport report, ReportRange range, Currency currency) =>
        Without(SupplierReportVerdict.BalanceNotPermitted, report, range, currency);

    /// <summary>
    /// Shared by both refusal factories. It fills every list with an empty array, sets Total to
    /// zero in the given currency and Truncated to false, and leaves GeneratedAtUtc at default
    /// because nothing was generated.
    /// </summary>
    private static SupplierReportSuite Without(
        SupplierReportVerdict verdict, SupplierReport report, ReportRange range, Currency currency) =>
        new(verdict, report, range,
            Purchases: Array.Empty<SupplierPurchaseRow>(),
            Payments: Array.Empty<SupplierPaymentReportRow>(),
            Ageing: Array.Empty<PayablesAgeingRow>(),
            Statement: Array.Empty<SupplierStatementLine>(),
            ProductHistory: Array.Empty<ProductPurchaseRow>(),
            Returns: Array.Empty<PurchaseReturnReportRow>(),
            RowCount: 0,
            Total: Money.Zero(currency),
            Truncated: false,
            GeneratedAtUtc: default,
            Currency: currency);
}
