using System;
using TalroVia.Application.Backup;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What restoring one artifact would do to this database, gathered without doing it.
/// </summary>
/// <param name="Refusal">Why the preview refused. <see cref="RestoreRefusal.None"/> when the counts are real.</param>
/// <param name="ArtifactSales">Sales in the archive.</param>
/// <param name="ArtifactProducts">Products in the archive.</param>
/// <param name="LiveSales">Sales this database holds now — what restoring discards.</param>
/// <param name="LiveProducts">Products this database holds now.</param>
/// <param name="ArtifactTakenOn">
/// When the archive was written, in local time, or null when the name was not one of the app's
/// own. A hand-made or downloaded archive is still restorable, and a date would be invented
/// rather than read.
/// </param>
/// <remarks>
/// The desktop and the phone client need the same answers about the same archive, so the
/// arithmetic lives here once.
/// </remarks>
[EditionFeature(Feature.SelfServiceBackup)]
public readonly record struct RestorePreviewInfo(
    RestoreRefusal Refusal,
    long ArtifactSales,
    long ArtifactProducts,
    long LiveSales,
    long LiveProducts,
    DateOnly? ArtifactTakenOn)
{
    /// <summary>A refused preview. The counts mean nothing and say so by not being there.</summary>
    public static RestorePreviewInfo Refused(RestoreRefusal refusal) => new(refusal, 0, 0, 0, 0, null);

    /// <summary>True when there is a dialog to put up.</summary>
    public bool IsUsable => Refusal == RestoreRefusal.None;

    /// <summary>
    /// True when the counts are real: no refusal, or <see cref="RestoreRefusal.NewerVersion"/>,
    /// where the archive opens and can be counted. Every other refusal leaves the counts zeroed.
    /// </summary>
    public bool HasCounts => Refusal is RestoreRefusal.None or RestoreRefusal.NewerVersion;

    /// <summary>Sales the library loses when this artifact is put back — never negative.</summary>
    public long SalesLost => System.Math.Max(0, LiveSales - ArtifactSales);
}
