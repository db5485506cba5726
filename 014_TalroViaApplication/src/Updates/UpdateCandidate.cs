namespace TalroVia.Application.Updates;

/// <summary>
/// One release as the verified update feed lists it, before it is weighed against the
/// installed version.
/// </summary>
/// <param name="Version">The version text the feed gives.</param>
/// <param name="DownloadUrl">Where the installer is fetched from; must lie inside the update channel.</param>
/// <param name="SizeInBytes">The installer's size as the feed states it.</param>
/// <param name="IsCritical">Whether the feed marks the release critical.</param>
/// <param name="Summary">The release notes, unsanitised.</param>
public sealed record UpdateCandidate(
    string Version,
    string DownloadUrl,
    long SizeInBytes,
    bool IsCritical,
    string? Summary);
