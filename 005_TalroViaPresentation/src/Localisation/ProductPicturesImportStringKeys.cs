using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The wording for the dialog that adds product pictures from a folder.
///
/// It sits in a keys class of its own because the pictures feature is chosen edition by
/// edition, and a feature only ships its own wording.
/// </summary>
[EditionFeature(Feature.ProductPicturesImport)]
public static class ProductPicturesImportStringKeys
{
    /// <summary>The key that explains a picture problem, or none for a problem without one.</summary>
    public static ResourceKey? ProblemKey(ImportPictureProblem problem) => problem switch
    {
        ImportPictureProblem.NotInFolder => ProblemNotInFolder,
        ImportPictureProblem.NotAFile => ProblemNotAFile,
        ImportPictureProblem.TooLarge => ProblemTooLarge,
        ImportPictureProblem.CannotBeRead => ProblemCannotBeRead,
        ImportPictureProblem.Heic => ProblemHeic,
        ImportPictureProblem.Link => ProblemLink,
        ImportPictureProblem.NotSaved => ProblemNotSaved,
        ImportPictureProblem.ProductRemoved => ProblemProductRemoved,
        ImportPictureProblem.AnotherRowHasIt => ProblemAnotherRow,
        ImportPictureProblem.PathNotClear => ProblemPathNotClear,
        ImportPictureProblem.OnAnotherComputer => ProblemOtherComputer,
        ImportPictureProblem.TooManyPixels => ProblemTooManyPixels,
        _ => null,
    };

    /// <summary>The heading over the matching choices.</summary>
    public static readonly ResourceKey MatchHeading = ResourceKey.For("products.import.pictures.match.heading");

    /// <summary>One named picture.</summary>
    public static readonly ResourceKey MatchNamed = ResourceKey.For("products.import.pictures.match.named");

    /// <summary>One pictures folder.</summary>
    public static readonly ResourceKey MatchFolder = ResourceKey.For("products.import.pictures.match.folder");

    /// <summary>A folder whose extent could not be worked out.</summary>
    public static readonly ResourceKey MatchFolderUnknown = ResourceKey.For("products.import.pictures.match.folder_unknown");

    /// <summary>The choice to keep what is already there.</summary>
    public static readonly ResourceKey MatchKeep = ResourceKey.For("products.import.pictures.match.keep");

    /// <summary>The picture route is refused by the rights.</summary>
    public static readonly ResourceKey MatchNoPermission = ResourceKey.For("products.import.pictures.match.no_permission");

    /// <summary>The figure for the pictures that will be added.</summary>
    public static readonly ResourceKey CheckToAdd = ResourceKey.For("products.import.pictures.check.tile.to_add");

    /// <summary>What lies behind that figure, on the sum.</summary>
    public static readonly ResourceKey CheckToAddDesc = ResourceKey.For("products.import.pictures.check.tile.to_add_desc");

    /// <summary>The figure for the rows left out.</summary>
    public static readonly ResourceKey CheckProblems = ResourceKey.For("products.import.pictures.check.tile.problems");

    /// <summary>What lies behind that figure, on the sum.</summary>
    public static readonly ResourceKey CheckProblemsDesc = ResourceKey.For("products.import.pictures.check.tile.problems_desc");

    /// <summary>The heading over the rows that did not pass.</summary>
    public static readonly ResourceKey ProblemsHeading = ResourceKey.For("products.import.pictures.check.problems.heading");

    /// <summary>The warning over the rows that did not pass.</summary>
    public static readonly ResourceKey ProblemsWarning = ResourceKey.For("products.import.pictures.check.problems.warning");

    /// <summary>One row that did not pass.</summary>
    public static readonly ResourceKey ProblemsLine = ResourceKey.For("products.import.pictures.check.problems.line");

    /// <summary>The note under the list, saying how many more rows there are.</summary>
    public static readonly ResourceKey ProblemsMore = ResourceKey.For("products.import.pictures.check.problems.more");

    /// <summary>The note under the list about saving it.</summary>
    public static readonly ResourceKey ProblemsSave = ResourceKey.For("products.import.pictures.check.problems.save");

    /// <summary>The column heading for the row's number in the file.</summary>
    public static readonly ResourceKey ColRow = ResourceKey.For("products.import.pictures.check.col.row");

    /// <summary>The column heading for the product's reference.</summary>
    public static readonly ResourceKey ColProduct = ResourceKey.For("products.import.pictures.check.col.product");

    /// <summary>The column heading for the picture given for that row.</summary>
    public static readonly ResourceKey ColPicture = ResourceKey.For("products.import.pictures.check.col.picture");

    /// <summary>The column heading for the reason the row did not pass.</summary>
    public static readonly ResourceKey ColWhy = ResourceKey.For("products.import.pictures.check.col.why");

    /// <summary>The picture is not in the pictures folder.</summary>
    public static readonly ResourceKey ProblemNotInFolder = ResourceKey.For("products.import.pictures.problem.not_in_folder");

    /// <summary>The picture is not a file.</summary>
    public static readonly ResourceKey ProblemNotAFile = ResourceKey.For("products.import.pictures.problem.not_a_file");

    /// <summary>The picture is bigger than a picture may be.</summary>
    public static readonly ResourceKey ProblemTooLarge = ResourceKey.For("products.import.pictures.problem.too_large");

    /// <summary>The picture cannot be read.</summary>
    public static readonly ResourceKey ProblemCannotBeRead = ResourceKey.For("products.import.pictures.problem.cannot_be_read");

    /// <summary>A HEIC picture.</summary>
    public static readonly ResourceKey ProblemHeic = ResourceKey.For("products.import.pictures.problem.heic");

    /// <summary>The picture is a link.</summary>
    public static readonly ResourceKey ProblemLink = ResourceKey.For("products.import.pictures.problem.link");

    /// <summary>The image would not save.</summary>
    public static readonly ResourceKey ProblemNotSaved = ResourceKey.For("products.import.pictures.problem.not_saved");

    /// <summary>The product no longer exists.</summary>
    public static readonly ResourceKey ProblemProductRemoved = ResourceKey.For("products.import.pictures.problem.product_removed");

    /// <summary>Two rows name the same product.</summary>
    public static readonly ResourceKey ProblemAnotherRow = ResourceKey.For("products.import.pictures.problem.another_row");

    /// <summary>The picture path is not clear.</summary>
    public static readonly ResourceKey ProblemPathNotClear = ResourceKey.For("products.import.pictures.problem.path_not_clear");

    /// <summary>The picture path belongs to another computer.</summary>
    public static readonly ResourceKey ProblemOtherComputer = ResourceKey.For("products.import.pictures.problem.other_computer");

    /// <summary>The picture has too many pixels.</summary>
    public static readonly ResourceKey ProblemTooManyPixels = ResourceKey.For("products.import.pictures.problem.too_many_pixels");

    /// <summary>The sentence for a finished load.</summary>
    public static readonly ResourceKey DoneClient = ResourceKey.For("products.import.pictures.done.client");

    /// <summary>The heading over the "here" section of the check.</summary>
    public static readonly ResourceKey HereHeading = ResourceKey.For("products.import.pictures.check.here.heading");

    /// <summary>The sentence about what is given.</summary>
    public static readonly ResourceKey HereGiven = ResourceKey.For("products.import.pictures.check.here.given");

    /// <summary>The sentence about what is kept.</summary>
    public static readonly ResourceKey HereKept = ResourceKey.For("products.import.pictures.check.here.kept");

    /// <summary>The heading over the room breakdown.</summary>
    public static readonly ResourceKey RoomHeading = ResourceKey.For("products.import.pictures.check.room.heading");

    /// <summary>The size entry in the breakdown.</summary>
    public static readonly ResourceKey RoomSize = ResourceKey.For("products.import.pictures.check.room.size");

    /// <summary>The free room entry in the breakdown.</summary>
    public static readonly ResourceKey RoomFree = ResourceKey.For("products.import.pictures.check.room.free");

    /// <summary>The entry saying how long the load will take.</summary>
    public static readonly ResourceKey RoomTime = ResourceKey.For("products.import.pictures.check.room.time");

    /// <summary>The time, when it is an estimate.</summary>
    public static readonly ResourceKey RoomTimeAbout = ResourceKey.For("products.import.pictures.check.room.time_about");

    /// <summary>The time, when it is under a minute.</summary>
    public static readonly ResourceKey RoomTimeUnderMinute = ResourceKey.For("products.import.pictures.check.room.time_under_minute");

    /// <summary>The time, in hours and minutes.</summary>
    public static readonly ResourceKey TimeHoursAndMinutes = ResourceKey.For("products.import.pictures.check.room.time_hours_and_minutes");

    /// <summary>The closing entry of the breakdown, when the room falls short.</summary>
    public static readonly ResourceKey RoomShort = ResourceKey.For("products.import.pictures.check.room.short");

    /// <summary>Why the room falls short.</summary>
    public static readonly ResourceKey RoomShortReason = ResourceKey.For("products.import.pictures.check.room.short_reason");

    /// <summary>The confirm is refused by the rights.</summary>
    public static readonly ResourceKey CheckNoPermission = ResourceKey.For("products.import.pictures.check.no_permission");

    /// <summary>The button that begins the load.</summary>
    public static readonly ResourceKey ConfirmPictures = ResourceKey.For("products.import.pictures.confirm.pictures");

    /// <summary>The heading over the card while a load is under way.</summary>
    public static readonly ResourceKey RunHeading = ResourceKey.For("products.import.pictures.run.heading");

    /// <summary>The entry saying how the load is going.</summary>
    public static readonly ResourceKey RunLine = ResourceKey.For("products.import.pictures.run.line");

    /// <summary>The time left.</summary>
    public static readonly ResourceKey RunLeft = ResourceKey.For("products.import.pictures.run.left");

    /// <summary>Beside the time left, when more than one core is working.</summary>
    public static readonly ResourceKey RunCores = ResourceKey.For("products.import.pictures.run.cores");

    /// <summary>The entry while the load is paused.</summary>
    public static readonly ResourceKey RunPaused = ResourceKey.For("products.import.pictures.run.paused");

    /// <summary>The entry while the load is stopping.</summary>
    public static readonly ResourceKey RunStopping = ResourceKey.For("products.import.pictures.run.stopping");

    /// <summary>The button that pauses a load.</summary>
    public static readonly ResourceKey RunPause = ResourceKey.For("products.import.pictures.run.pause");

    /// <summary>The button that resumes a paused load.</summary>
    public static readonly ResourceKey RunContinue = ResourceKey.For("products.import.pictures.run.continue");

    /// <summary>The button that stops a load.</summary>
    public static readonly ResourceKey RunStop = ResourceKey.For("products.import.pictures.run.stop");

    /// <summary>The note under the button that stops.</summary>
    public static readonly ResourceKey RunStopNote = ResourceKey.For("products.import.pictures.run.stop_note");

    /// <summary>The note at the foot of the card, about other programs using the computer.</summary>
    public static readonly ResourceKey RunOthers = ResourceKey.For("products.import.pictures.run.others");

    /// <summary>The note about leaving the dialog while a load runs.</summary>
    public static readonly ResourceKey RunLeaveNote = ResourceKey.For("products.import.pictures.run.leave_note");

    /// <summary>The heading over the summary after a load.</summary>
    public static readonly ResourceKey DoneHeading = ResourceKey.For("products.import.pictures.done.heading");

    /// <summary>The figure for the pictures that replaced a picture already there.</summary>
    public static readonly ResourceKey DoneToExisting = ResourceKey.For("products.import.pictures.done.to_existing");

    /// <summary>The figure for the pictures kept.</summary>
    public static readonly ResourceKey DoneKept = ResourceKey.For("products.import.pictures.done.kept");

    /// <summary>The figure for the rows not added.</summary>
    public static readonly ResourceKey DoneNotAdded = ResourceKey.For("products.import.pictures.done.not_added");

    /// <summary>The figure telling how many files a load stopped with.</summary>
    public static readonly ResourceKey DoneStopped = ResourceKey.For("products.import.pictures.done.stopped");

    /// <summary>The sentence for a load the disk refused.</summary>
    public static readonly ResourceKey DiskRefused = ResourceKey.For("products.import.pictures.failure.disk");

    /// <summary>The note about the old pictures kept as backups.</summary>
    public static readonly ResourceKey DoneBackups = ResourceKey.For("products.import.pictures.done.backups");

    /// <summary>The note at the foot of the summary, about other programs using the computer.</summary>
    public static readonly ResourceKey DoneOthers = ResourceKey.For("products.import.pictures.done.others");

    /// <summary>The button that opens the products, from the summary's links.</summary>
    public static readonly ResourceKey DoneSeeProducts = ResourceKey.For("products.import.pictures.done.see_products");

    /// <summary>The summary's note about the pictures the load ignored.</summary>
    public static readonly ResourceKey DoneIgnored = ResourceKey.For("products.import.pictures.done.ignored");

    /// <summary>The error card for the run already under way.</summary>
    public static readonly ResourceKey DoneBusy = ResourceKey.For("products.import.pictures.done.busy");

    /// <summary>The title of the card while a load is under way.</summary>
    public static readonly ResourceKey RunTitle = ResourceKey.For("products.import.pictures.run.title");

    /// <summary>The file name, for a run that has not heard one yet.</summary>
    public static readonly ResourceKey FileUnknown = ResourceKey.For("products.import.pictures.run.file_unknown");

    /// <summary>The heading over the products tile on the run card.</summary>
    public static readonly ResourceKey RunProducts = ResourceKey.For("products.import.pictures.run.products");

    /// <summary>The detail under the products tile on the run card.</summary>
    public static readonly ResourceKey RunProductsDetail = ResourceKey.For("products.import.pictures.run.products_detail");

    /// <summary>The detail under the products tile, before there is a time to give.</summary>
    public static readonly ResourceKey RunProductsDetailNoTime = ResourceKey.For("products.import.pictures.run.products_detail_no_time");

    /// <summary>The headline over the run card.</summary>
    public static readonly ResourceKey RunHeadline = ResourceKey.For("products.import.pictures.run.headline");

    /// <summary>The detail about other programs using the computer.</summary>
    public static readonly ResourceKey RunOthersDetail = ResourceKey.For("products.import.pictures.run.others_detail");

    /// <summary>The Escape key, inside its sentence.</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("products.import.pictures.key.escape");

    /// <summary>The Enter key, inside its sentence.</summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("products.import.pictures.key.enter");

    /// <summary>The headline over the summary after a load.</summary>
    public static readonly ResourceKey DoneHeadline = ResourceKey.For("products.import.pictures.done.headline");

    /// <summary>The headline over the summary, counted in products.</summary>
    public static readonly ResourceKey DoneHeadlineProducts = ResourceKey.For("products.import.pictures.done.headline_products");

    /// <summary>The headline over the summary, counted in pictures.</summary>
    public static readonly ResourceKey DoneHeadlinePictures = ResourceKey.For("products.import.pictures.done.headline_pictures");

    /// <summary>The sentence in the first tile, saying what the first figure counts.</summary>
    public static readonly ResourceKey DoneShown = ResourceKey.For("products.import.pictures.done.shown");

    /// <summary>The first tile's heading, counted in products.</summary>
    public static readonly ResourceKey DoneTileProducts = ResourceKey.For("products.import.pictures.done.tile.products");

    /// <summary>The first tile's heading, counted in pictures.</summary>
    public static readonly ResourceKey DoneTilePictures = ResourceKey.For("products.import.pictures.done.tile.pictures");

    /// <summary>The tile's heading for the products left out.</summary>
    public static readonly ResourceKey DoneTileNotAdded = ResourceKey.For("products.import.pictures.done.tile.not_added");

    /// <summary>The tile's heading for how long the load took.</summary>
    public static readonly ResourceKey DoneTileTime = ResourceKey.For("products.import.pictures.done.tile.time");

    /// <summary>The summary's heading over the products not added.</summary>
    public static readonly ResourceKey DoneNotAddedHeading = ResourceKey.For("products.import.pictures.done.not_added_heading");

    /// <summary>The summary's note over the products not added.</summary>
    public static readonly ResourceKey DoneNotAddedDetail = ResourceKey.For("products.import.pictures.done.not_added_detail");

    /// <summary>The breakdown's entry for pictures that are not in the pictures folder.</summary>
    public static readonly ResourceKey BreakdownNotInFolder = ResourceKey.For("products.import.pictures.breakdown.not_in_folder");

    /// <summary>The breakdown's entry for pictures that cannot be read.</summary>
    public static readonly ResourceKey BreakdownCannotBeRead = ResourceKey.For("products.import.pictures.breakdown.cannot_be_read");

    /// <summary>The breakdown's entry for pictures that are bigger than a picture may be.</summary>
    public static readonly ResourceKey BreakdownTooLarge = ResourceKey.For("products.import.pictures.breakdown.too_large");

    /// <summary>The breakdown's entry for the remaining kinds of picture fault.</summary>
    public static readonly ResourceKey BreakdownOther = ResourceKey.For("products.import.pictures.breakdown.other");

    /// <summary>The lead-in to the note about backups.</summary>
    public static readonly ResourceKey DoneBackupsLead = ResourceKey.For("products.import.pictures.done.backups_lead");

    /// <summary>The link that downloads the products left out of a load, as a spreadsheet.</summary>
    public static readonly ResourceKey DoneDownload = ResourceKey.For("products.import.pictures.done.download");

    /// <summary>The name the spreadsheet's save dialog is offered.</summary>
    public static readonly ResourceKey DoneDownloadFileName = ResourceKey.For("products.import.pictures.done.download.file_name");

    /// <summary>The outcome after a load that added pictures.</summary>
    public static readonly ResourceKey OutcomeAdded = ResourceKey.For("products.import.pictures.outcome.added");

    /// <summary>The outcome when nothing was added at all.</summary>
    public static readonly ResourceKey OutcomeNone = ResourceKey.For("products.import.pictures.outcome.none");

    /// <summary>The outcome when the figures are not known.</summary>
    public static readonly ResourceKey OutcomeUnknown = ResourceKey.For("products.import.pictures.outcome.unknown");

    /// <summary>The summary on the check.</summary>
    public static readonly ResourceKey CheckSummary = ResourceKey.For("products.import.pictures.check.summary");

    /// <summary>The summary of the rows that did not pass.</summary>
    public static readonly ResourceKey ProblemsSummary = ResourceKey.For("products.import.pictures.check.problems.summary");

    /// <summary>The warning over the room breakdown, about other programs using the computer.</summary>
    public static readonly ResourceKey RoomOthers = ResourceKey.For("products.import.pictures.check.room.others");

    /// <summary>The note when there is no room.</summary>
    public static readonly ResourceKey ModeNoRoom = ResourceKey.For("products.import.pictures.mode.no_room");

    /// <summary>The detail under the summary on the check.</summary>
    public static readonly ResourceKey CheckSummaryDetail = ResourceKey.For("products.import.pictures.check.summary_detail");

    /// <summary>A figure in the room breakdown.</summary>
    public static readonly ResourceKey RoomFigure = ResourceKey.For("products.import.pictures.check.room.figure");

    /// <summary>What a figure in the room breakdown is for.</summary>
    public static readonly ResourceKey RoomFor = ResourceKey.For("products.import.pictures.check.room.for");

    /// <summary>The text of the chip while a load runs.</summary>
    public static readonly ResourceKey ChipText = ResourceKey.For("products.import.pictures.chip.text");

    /// <summary>The chip, while the load is paused.</summary>
    public static readonly ResourceKey ChipPaused = ResourceKey.For("products.import.pictures.chip.paused");

    /// <summary>The chip's tooltip.</summary>
    public static readonly ResourceKey ChipTip = ResourceKey.For("products.import.pictures.chip.tip");

    /// <summary>The name offered for the file of rows that did not pass.</summary>
    public static readonly ResourceKey ProblemsFileName = ResourceKey.For("products.import.pictures.check.problems.file_name");

    /// <summary>A time, when it is a few seconds.</summary>
    public static readonly ResourceKey TimeSeconds = ResourceKey.For("products.import.pictures.run.time_seconds");

    /// <summary>A time, when it is a few minutes.</summary>
    public static readonly ResourceKey TimeMinutes = ResourceKey.For("products.import.pictures.run.time_minutes");

    /// <summary>A time, in hours.</summary>
    public static readonly ResourceKey TimeHours = ResourceKey.For("products.import.pictures.run.time_hours");
}
