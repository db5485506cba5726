using System.Net;
using TalroVia.Application.Network;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The producer half's consumer seam: a sibling announced that it holds documents, admitted against the
/// cloud token and this branch's paired-peer record before a wake fires.
/// </summary>
[EditionFeature(Feature.SyncReplication)]
public static class BranchNudgeReceiver
{
    /// <summary>
    /// The admission-gated wake sink for the host's nudge listener. Admission runs on the datagram
    /// thread; the wake it raises is the listener loop's cue and is not the loop itself.
    /// </summary>
    public static Action<PeerNudge, IPAddress> Sink(NudgeAdmission admission, ReplicationWake wake, ILog log)
    {
        ArgumentNullException.ThrowIfNull(admission);
        ArgumentNullException.ThrowIfNull(wake);
        ArgumentNullException.ThrowIfNull(log);

        // The returned closure runs on the datagram thread for every nudge received, so it must
        // stay short.
        return (nudge, from) =>
        {
            // Admission gates both the wake and the log, so a refused datagram leaves no trace and
            // raises nothing.
            if (!admission.Admit(nudge.DeviceUid, from)) return;

            // The wake carries the announcing device, and is raised before logging so a failing
            // log write cannot swallow it.
            wake.Raise(nudge.DeviceUid);
            log.Write(LogLevel.Debug, "sync", "nudge_admitted",
                LogField.Text("device", nudge.DeviceUid.ToString()));
        };
    }
}
