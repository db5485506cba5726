// Stand-in for NetSparkleUpdater (not served by any registry here): one release of an appcast.
namespace NetSparkleUpdater;

/// <summary>One <c>&lt;item&gt;</c> of an appcast.</summary>
public sealed class AppCastItem
{
    /// <summary>The release's version text (<c>sparkle:version</c>).</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>The installer's address (the enclosure's <c>url</c>).</summary>
    public string DownloadLink { get; init; } = string.Empty;

    /// <summary>The installer's declared length in bytes; 0 when the feed declares none.</summary>
    public long UpdateSize { get; init; }

    /// <summary>Whether the feed marks the release critical (<c>sparkle:criticalUpdate</c>).</summary>
    public bool IsCriticalUpdate { get; init; }

    /// <summary>The release notes (<c>&lt;description&gt;</c>), if any.</summary>
    public string? Description { get; init; }

    /// <summary>The installer's base-64 Ed25519 signature (the enclosure's <c>sparkle:signature</c>), if any.</summary>
    public string? DownloadSignature { get; init; }
}
