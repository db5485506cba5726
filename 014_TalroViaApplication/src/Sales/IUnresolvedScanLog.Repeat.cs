using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>Records an unresolved code and its origin so it can be resolved later.</summary>
public interface IUnresolvedScanLog
{
    /// <param name="origin">Hardware-wedge or keyboard-Enter — so a wedge fault can be reported against the kit.</param>
    void Record(string code, BarcodeOrigin origin);
}
