using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>Records an unresolved code and its origin so it can be resolved later (Tech Spec §19.2 step 10).</summary>
public interface IUnresolvedScanLog
{
    /// <param name="origin">Hardware-wedge (§15.11) or keyboard-Enter (§15.8) — so a wedge fault can be reported against the kit (TD-8).</param>
    void Record(string code, BarcodeOrigin origin);
}
