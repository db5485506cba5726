using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Queue;

/// <summary>
/// Where a finished print job's failure is written down.
/// </summary>
public interface IPrintFailureSink
{
    /// <summary>The job ran and failed.</summary>
    void Failed(PrintJob job, PrintOutcome outcome);

    /// <summary>A failure reported without the job it belonged to.</summary>
    void DrainFailed(PrintOutcome outcome);
}
