/*
 * Scan feedback that discards every reported outcome; Instance is a shared object for callers that
 * need no feedback.
 */
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Sales;

public sealed class SilentScanFeedback : IScanFeedback
{
    public static SilentScanFeedback Instance { get; } = new();

    public void Report(ProductEntryOutcome outcome)
    {
    }
}
