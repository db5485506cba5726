namespace TalroVia.Adapters.Hardware.Transports.Windows;

/// <summary>
/// The Windows print spooler: its queues, and raw jobs submitted to them.
/// </summary>
public interface IWindowsSpooler
{
    IReadOnlyList<InstalledWindowsPrinter> Queues();

    /// <summary>
    /// The payload is raw printer bytes, for example the output of EscPosRenderer.
    /// </summary>
    SpoolSubmission Submit(string queue, string documentName, ReadOnlyMemory<byte> payload);

    /// <summary>
    /// The job id comes from the SpoolSubmission returned by Submit for the same queue.
    /// </summary>
    SpooledJobState Poll(string queue, int jobId);

    /// <summary>
    /// Returns whether the spooler deleted the job.
    /// </summary>
    bool Delete(string queue, int jobId);
}
