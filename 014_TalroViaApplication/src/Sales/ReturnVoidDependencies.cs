using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// What voiding a return needs besides the stores: the document writer, the check,
/// the stored facts of the return and the negative-stock policy.
/// </summary>
public sealed record ReturnVoidDependencies(
    IReturnVoidDocumentWriter Writer,
    IReturnVoidSource Source,
    IReturnCorrectionSource Facts,
    Func<Inventory.NegativeStockPolicy> NegativeStock);
