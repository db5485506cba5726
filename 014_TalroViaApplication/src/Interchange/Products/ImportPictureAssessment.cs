using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What importing the chosen spreadsheet would do about pictures, worked out before anything is
/// written — well before the person has typed the confirmation.
/// </summary>
/// <remarks>
/// Worked out from files that are only looked at, never read or copied, so it is fast enough to run
/// the moment the pictures folder is picked. Nothing in the database has changed when this is what
/// comes back.
/// </remarks>
/// <param name="NamedRows">Rows that were to bring a picture, whether or not it could be found.</param>
/// <param name="ToAdd">Rows that will get a new product and a picture.</param>
/// <param name="GivenToExisting">Products already on the system that are given their first picture.</param>
/// <param name="KeepTheirOwn">Products that already have a picture, and keep it.</param>
/// <param name="Problems">Every picture that could not be added, with the row it was asked for.</param>
/// <param name="IgnoredForPermission">
/// True when products may still be written but pictures may not be added. The pictures are passed
/// over, rather than stopping the whole import, so the report says so plainly.
/// </param>
[EditionFeature(Feature.BackOffice)]
public sealed record ImportPictureAssessment(
    int NamedRows,
    int ToAdd,
    int GivenToExisting,
    int KeepTheirOwn,
    IReadOnlyList<ImportPictureProblemRow> Problems,
    bool IgnoredForPermission)
{
    /// <summary>Pictures that will actually be copied into the store.</summary>
    /// <remarks>
    /// Rows that keep their own picture are passed over before this point, in
    /// <see cref="ImportPictureAssessor"/>. <c>NamedRows</c> counts those rows too.
    /// </remarks>
    public int ToStore => ToAdd + GivenToExisting;

    /// <summary>About the space the finished import is likely to use on this computer, in bytes.</summary>
    public long EstimatedBytes => ImportPictureRules.EstimatedBytes(ToStore);

    /// <summary>True when the spreadsheet had anything in the picture column at all.</summary>
    public bool HasPictures => NamedRows > 0;

    /// <summary>The picture files that will be copied, with their sizes.</summary>
    public IReadOnlyList<ImportPictureFile> Files { get; init; } = [];

    /// <summary>Nothing to import about pictures, so nothing was asked about.</summary>
    public static ImportPictureAssessment None { get; } = new(0, 0, 0, 0, [], false);
}
