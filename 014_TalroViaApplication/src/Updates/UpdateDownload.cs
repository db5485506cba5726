namespace TalroVia.Application.Updates;

/// <summary>
/// What fetching an offered installer came to.
/// </summary>
/// <param name="Verdict">Whether the installer is on disk and checked, or why not.</param>
/// <param name="Version">The offered version the download is for; null when nothing was offered.</param>
/// <param name="Path">The checked installer on disk; present only when downloaded.</param>
/// <param name="BytesNeeded">The free space the download needed, when there was not enough.</param>
public sealed record UpdateDownload(
    UpdateDownloadVerdict Verdict,
    string? Version,
    string? Path,
    long BytesNeeded)
{
    /// <summary>The installer arrived, passed its check, and may be handed over.</summary>
    public bool IsReady => Verdict == UpdateDownloadVerdict.Downloaded && !string.IsNullOrEmpty(Path);
}
