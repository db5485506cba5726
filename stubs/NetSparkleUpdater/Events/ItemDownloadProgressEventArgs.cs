// Stand-in for NetSparkleUpdater (not served by any registry here): download progress.
namespace NetSparkleUpdater.Events;

/// <summary>How far a download has come.</summary>
public sealed class ItemDownloadProgressEventArgs(int progressPercentage) : EventArgs
{
    /// <summary>0–100; 0 while the total length is unknown.</summary>
    public int ProgressPercentage { get; } = progressPercentage;
}
