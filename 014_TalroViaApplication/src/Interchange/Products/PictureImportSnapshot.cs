using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One immutable fact about the import's pictures.</summary>
/// <remarks>
/// This is what the import dialog is shown about its pictures. It is a value, so the dialog can hold
/// one and read it as often as it likes.
/// </remarks>
[EditionFeature(Feature.Products)]
public sealed record PictureImportSnapshot(
    PictureImportStatus Status,
    int Total,
    int Done,
    int Added,
    int AddedToExisting,
    int KeptOwn,
    IReadOnlyList<ImportPictureProblemRow> NotAdded,
    TimeSpan? Remaining,
    int Workers,
    string Failure)
{
    /// <summary>No import has ever run over this process. Every count is zero.</summary>
    public static PictureImportSnapshot Idle { get; } = new(
        PictureImportStatus.Idle, 0, 0, 0, 0, 0, [], null, 0, string.Empty);

    /// <summary>True while a run is still under way, in any of its phases.</summary>
    public bool IsActive => Status is PictureImportStatus.Running
        or PictureImportStatus.Paused
        or PictureImportStatus.Stopping;

    /// <summary>Whole percentage complete, 0 to 100; a run with nothing to import reports 0.</summary>
    /// <remarks>Truncated and never rounded, so it never reaches 100 before the last picture is read.</remarks>
    public int Percent => Total > 0 ? (int)Math.Min(100L, Done * 100L / Total) : 0;

    /// <summary><see cref="Percent"/> as the number itself, for a percentage text box to receive directly.</summary>
    public string PercentText => Percent.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>True when every picture sent for writing went to a computer other than this one.</summary>
    public bool OtherComputers { get; init; }
}
