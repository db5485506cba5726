namespace TalroVia.Application.Updates;

/// <summary>
/// Whether the installer was started for a downloaded release.
/// </summary>
/// <param name="Verdict">Started, or why the installer did not start.</param>
/// <param name="Version">The release being handed over to.</param>
public sealed record UpdateHandoff(UpdateHandoffVerdict Verdict, string? Version)
{
    public bool Started => Verdict == UpdateHandoffVerdict.Started;
}
