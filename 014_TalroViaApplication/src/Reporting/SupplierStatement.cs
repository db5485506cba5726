using LedgerEntryType = TalroVia.Domain.Customers.LedgerEntryType;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One movement on a supplier's record, with what is owed after it.
/// </summary>
[EditionFeature(Feature.ProcurementCore)]
public readonly record struct SupplierStatementLine(
    Guid SupplierUid,
    string SupplierName,
    LedgerEntryType EntryType,
    Guid? DocumentUid,
    string DocumentNumber,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay,
    Money Billed,
    Money Reduced,
    Money OwedAfter);

/// <summary>
/// A supplier's record over a period: what was owed at the start, what was
/// billed and reduced, and what stands at the end.
/// </summary>
[EditionFeature(Feature.ProcurementCore)]
public readonly record struct SupplierStatementBook(
    Guid SupplierUid,
    string SupplierName,
    Money Opening,
    Money Closing,
    Money Billed,
    Money Reduced,
    int Bills,
    int Payments);
