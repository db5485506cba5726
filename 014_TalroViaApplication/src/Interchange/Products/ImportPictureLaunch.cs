using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What queuing the chosen spreadsheet's pictures for the server did, told back on the same form.
/// </summary>
/// <remarks>
/// Started almost at once — the machine keeps working on the pictures after this says it is done —
/// so the report says so rather than making the person wait on a progress bar. Nothing to queue is
/// its own case, because then nothing starts doing anything at all.
/// </remarks>
/// <param name="Queued">How many pictures were left to work on, once anything already done is set aside.</param>
/// <param name="Started">True when what is left will actually carry on after this report is shown.</param>
/// <param name="IgnoredForPermission">True when products were written but pictures could not be added.</param>
/// <param name="AlreadyRunning">True when this work was already under way for the same folder.</param>
/// <param name="IgnoredOnClient">
/// True when the work is the server's, and this computer is not the server — nothing will keep
/// working on it, so it is said plainly rather than left quiet.
/// </param>
[EditionFeature(Feature.BackOffice)]
public sealed record ImportPictureLaunch(
    int Queued,
    bool Started,
    bool IgnoredForPermission = false,
    bool AlreadyRunning = false,
    bool IgnoredOnClient = false)
{
    /// <summary>Nothing to work on about pictures.</summary>
    public static ImportPictureLaunch NoPictures { get; } = new(0, false);
}
