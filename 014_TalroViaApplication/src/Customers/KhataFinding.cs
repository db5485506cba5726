using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>
/// One customer whose derived khata does not reconcile. It shows the figure from the documents
/// beside the figure from the ledger.
/// </summary>
/// <remarks>
/// <see cref="SaleUid"/> names the document involved in the discrepancy.
/// </remarks>
public readonly record struct KhataFinding(
    Guid CustomerUid,
    Guid SaleUid,
    string BusinessNumber,
    KhataDiscrepancy Discrepancy,
    Money FromDocuments,
    Money FromLedger);
