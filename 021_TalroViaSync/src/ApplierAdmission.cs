using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>Whether an admission check lets the work proceed or yields</summary>
public enum ApplierAdmission
{
    /// <summary>
    /// Values start at 1, so a default zero value is neither Proceed nor Yield.
    /// </summary>
    Proceed = 1,
    Yield = 2,
}
