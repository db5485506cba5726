/*
 * Declares the row and page shapes used by customer reports: new-customer rows, statement ledger
 * rows, generic paged results and a payment peak. Each is marked with
 * EditionFeature(Feature.LocalReports).
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Hands uid, name and code to the CustomerReportRow base, the same base that statement rows use.
/// </summary>
[EditionFeature(Feature.LocalReports)]
public sealed record NewCustomerRow(
    Guid CustomerUid,
    string? CustomerName,
    string? CustomerCode,
    string? GroupName,
    DateTimeOffset CreatedAtUtc,
    DateOnly CreatedDay,
    bool HasPhone) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode);

/// <summary>
/// Each ledger line carries its own Debit, Credit and running BalanceAfter. DocumentUid is
/// nullable, so an entry can exist without a document.
/// </summary>
[EditionFeature(Feature.LocalReports)]
public sealed record CustomerStatementRow(
    Guid CustomerUid,
    string? CustomerName,
    string? CustomerCode,
    Guid EntryUid,
    string? DocumentNumber,
    string? Description,
    Money Debit,
    Money Credit,
    Money BalanceAfter,
    DateTimeOffset OccurredAtUtc,
    LedgerEntryType EntryType,
    Guid? DocumentUid) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode);

/// <summary>One account's ledger page: its opening balance, the rows found in the
/// period for the requested page, and the closing balance.</summary>
[EditionFeature(Feature.LocalReports)]
public readonly record struct CustomerStatementPage(
    Money Opening, IReadOnlyList<CustomerStatementRow>? Rows, int RowsFound,
    Money Closing, Money Debits, Money Credits)
{
    /// <summary>
    /// Yields an empty collection when Rows is null, so callers can enumerate without a null check.
    /// RowsFound is stored separately and need not equal Listed.Count.
    /// </summary>
    public IReadOnlyList<CustomerStatementRow> Listed => Rows ?? [];
}

/// <summary>
/// Generic page for any row type, with a single Money total.
/// </summary>
[EditionFeature(Feature.LocalReports)]
public readonly record struct CustomerReportPage<TRow>(IReadOnlyList<TRow>? Rows, int RowsFound, Money Total)
{
    public IReadOnlyList<TRow> Listed => Rows ?? [];
}

/// <summary>
/// CustomerName may be null alongside the amount.
/// </summary>
[EditionFeature(Feature.LocalReports)]
public readonly record struct CustomerPaymentPeak(Money Amount, string? CustomerName);
