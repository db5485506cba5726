using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;

using TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// What the product import flow needs from the rest of the
/// desktop application — held together rather than passed as a dozen
/// separate arguments.
/// </summary>
/// <param name="EditionView">
/// The edition the step may see.
/// </param>
/// <param name="Import">
/// The application transaction.
/// </param>
/// <param name="BuildWorkbook">
/// Produces the xlsx download: writes and returns the bytes.
/// </param>
/// <param name="BuildCsvTemplate">
/// The CSV alternative. Synchronous — there is nothing to await.
/// </param>
/// <param name="BuildProblemRows">
/// The fix-up workbook for the problem rows.
/// </param>
/// <param name="BuildSubstitutions">
/// The substitution list — the brands and categories that were
/// created for this file and could be wrong.
/// </param>
/// <param name="OpenProducts">
/// Takes the shopkeeper to the catalogue. Returns whether the
/// navigation landed.
/// </param>
/// <param name="Notifier">
/// The host's notifier.
/// </param>
/// <param name="Summarise">
/// Gathers the upload file's sheets and error rows into a summary.
/// </param>
/// <param name="PictureRun">
/// The background pictures transfer and its store.
/// </param>
/// <param name="PictureRoomBytes">
/// Room free where this computer files pictures; absent when the host
/// cannot ask.
/// </param>
/// <param name="PictureProbe">
/// The answer to whether each named picture file exists here.
/// </param>
/// <param name="PictureTimer">
/// The timer used for the picture run.
/// </param>
/// <param name="PictureOtherComputers">
/// Whether the sale pictures are known somewhere else.
/// </param>
/// <param name="PicturesAttachHere">
/// Whether the sale pictures are going to be attached to the catalogue at
/// this computer.
/// </param>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductImportFlowServices(
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IPermissionSet Permissions,
    Func<UserActor> Actor,
    ImportEditionView EditionView,
    Func<UserActor, ProductImportRequest, CancellationToken,
        Task<GuardedOutcome<ProductImportOutcome>>> Import,
    Func<CancellationToken, Task<byte[]>> BuildWorkbook,
    Func<string> BuildCsvTemplate,
    Func<ProblemRowsTable, byte[]> BuildProblemRows,
    Func<ImportSelection, byte[]> BuildSubstitutions,
    Func<ProductsIntent, bool> OpenProducts,
    INotifier Notifier,
    Func<UserActor, IReadOnlyList<IReadOnlyList<string>>, IReadOnlySet<int>, CancellationToken,
        Task<GuardedOutcome<ImportFileSummary>>>? Summarise = null,
    IProductPictureImportMonitor? PictureRun = null,
    Func<long?>? PictureRoomBytes = null,
    IPictureFileProbe? PictureProbe = null,
    ImportPictureTimer? PictureTimer = null,
    Func<bool>? PictureOtherComputers = null,
    Func<CancellationToken, Task<bool>>? PicturesAttachHere = null,
    ImportRecordActions? RecordActions = null);
