using TalroVia.Core.Editions;
using Edition = TalroVia.Core.Editions.Feature;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Observes a fire-and-forget task so a storage fault is reported rather than lost.</summary>
[EditionFeature(Edition.StaffPay)]
internal static class PayViewTasks
{
    /// <summary>
    /// Attaches a fault report to a task the view starts and does not await; the occurrence
    /// marker names this file.
    /// </summary>
    internal static void Observe(Task running) =>
        ViewTasks.Observe(running, "/_/src/Presentation/Features/StaffPay/PayViewTasks.cs");
}
