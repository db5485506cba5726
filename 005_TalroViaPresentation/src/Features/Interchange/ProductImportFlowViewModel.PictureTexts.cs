/*
 * Builds the picture-related parts of the product import flow. It counts the picture cells in the
 * sheet's picture column for the match step. For the check step it turns the fix-with-defaults
 * assessment into stats, problem lists, storage-room figures and a time estimate. It checks the
 * assessment of the chosen mode against the free space. It exports a per-row picture outcome table
 * and raises change notices when the picture run's state changes. The shared fields `checkData`,
 * `pictureFreeBytes`, `pictureOthers`, `pictureTime`, `pictureFolder`, `effectiveMap` and `sheet`
 * must be filled before the bound properties give anything but empty or zero values.
 */
using Avalonia.Media;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    /// <summary>
    /// Null until a picture run is assigned; `NotePictureRunState` reads its shown, active and
    /// final flags to decide when to refresh dependent bindings.
    /// </summary>
    public PictureRunViewModel? PictureRun { get; private set; }

    /// <summary>
    /// Gives the run only while the flow is on the landing step and the run is shown, so a binding
    /// on it empties as soon as either condition stops holding.
    /// </summary>
    public PictureRunViewModel? LandingPictureRun =>
        IsLanding && PictureRun is { IsShown: true } run ? run : null;

    /// <summary>
    /// Returns the view model itself as content when the section applies, or null so the bound
    /// content host renders nothing.
    /// </summary>
    public ProductImportFlowViewModel? PictureMatchContent => HasPictureColumn ? this : null;

    public ProductImportFlowViewModel? PictureCheckContent =>
        HasPictureCheck || HasPictureNoPermission || HasPictureClient ? this : null;

    /// <summary>
    /// Needs both a picture run service and an effective column map containing `PictureColumn`; a
    /// null map counts as no column.
    /// </summary>
    public bool HasPictureColumn =>
        services.PictureRun is not null && (effectiveMap?.Has(PictureColumn) ?? false);

    public string PictureMatchHeading => Text(ProductPicturesImportStringKeys.MatchHeading);

    /// <summary>
    /// Both branches raise the same three notices, because `HasPictureColumn` can flip between
    /// calls and the view must drop or show the section.
    /// </summary>
    private void RefreshPictureMatch()
    {
        if (!HasPictureColumn || sheet is null)
        {
            PictureMatchLines = Array.Empty<string>();
            Notify(nameof(HasPictureColumn));
            Notify(nameof(PictureMatchContent));
            Notify(nameof(PictureMatchLines));
            return;
        }
        var column = effectiveMap!.IndexOf(PictureColumn);
        var named = 0;
        // Row index 0 is not counted, and a row too short to reach the column counts as blank;
        // with rows [h], [a, x.jpg], [b] and column 1, `named` ends at 1.
        for (var row = 1; row < sheet.Rows.Count; row++)
        {
            var cells = sheet.Rows[row];
            if (column < cells.Count && !string.IsNullOrWhiteSpace(cells[column])) named++;
        }
        var folder = pictureFolder;
        var lines = new List<string>
        {
            Localiser.Plural(ProductPicturesImportStringKeys.MatchNamed, named,
                Args(("count", services.Formatter.Count(named)))),
            folder is { Length: > 0 }
                ? Localiser.Text(ProductPicturesImportStringKeys.MatchFolder,
                    Args(("folder", folder)))
                : Text(ProductPicturesImportStringKeys.MatchFolderUnknown),
            Text(ProductPicturesImportStringKeys.MatchKeep),
        };
        // The permission warning is appended last, so the first three lines keep their order
        // whether or not the user may edit products.
        if (!MayAttachPictures) lines.Add(Text(ProductPicturesImportStringKeys.MatchNoPermission));
        PictureMatchLines = lines;
        Notify(nameof(HasPictureColumn));
        Notify(nameof(PictureMatchContent));
        Notify(nameof(PictureMatchLines));
    }

    private bool MayAttachPictures =>
        services.Permissions.Has(Application.Security.Permissions.ProductEdit);

    /// <summary>
    /// The `== true` comparison turns a missing check, a missing picture map or a missing
    /// fix-with-defaults entry into null.
    /// </summary>
    private ImportPictureAssessment? WidestPictures =>
        checkData?.Pictures?.TryGetValue(ProductImportMode.FixWithDefaults, out var widest) == true ? widest : null;

    /// <summary>
    /// This and the next two flags can't hold together: this one needs the assessment not ignored
    /// for permission, and the other two split the ignored case on `pictureClient`.
    /// </summary>
    public bool HasPictureCheck => HasCheckResult && WidestPictures is { HasPictures: true, IgnoredForPermission: false };

    public bool HasPictureNoPermission =>
        HasCheckResult && !pictureClient && WidestPictures is { IgnoredForPermission: true };

    public bool HasPictureClient => HasCheckResult && pictureClient && WidestPictures is { IgnoredForPermission: true };

    public string PictureClientText => Text(ProductPicturesImportStringKeys.DoneClient);

    public string PictureNoPermissionText => Text(ProductPicturesImportStringKeys.CheckNoPermission);

    public string PictureToAddText => services.Formatter.Count(WidestPictures?.ToStore ?? 0);

    public string PictureProblemCountText => services.Formatter.Count(WidestPictures?.Problems.Count ?? 0);

    /// <summary>
    /// Any problem at all, even one, switches the tile to the warning tone.
    /// </summary>
    public StatTone PictureProblemTone =>
        (WidestPictures?.Problems.Count ?? 0) == 0 ? StatTone.Neutral : StatTone.Warn;

    public bool HasPictureProblems => HasPictureCheck && (WidestPictures?.Problems.Count ?? 0) > 0;

    public string PictureToAddLabel => Text(ProductPicturesImportStringKeys.CheckToAdd);

    public string PictureToAddDesc => Text(ProductPicturesImportStringKeys.CheckToAddDesc);

    public string PictureProblemLabel => Text(ProductPicturesImportStringKeys.CheckProblems);

    public string PictureProblemDesc => Text(ProductPicturesImportStringKeys.CheckProblemsDesc);

    public string PictureProblemsHeading => Text(ProductPicturesImportStringKeys.ProblemsHeading);

    public string PictureProblemsWarning => Text(ProductPicturesImportStringKeys.ProblemsWarning);

    public string PictureProblemsLine => Text(ProductPicturesImportStringKeys.ProblemsLine);

    public string PictureSaveListText => Text(ProductPicturesImportStringKeys.ProblemsSave);

    public string PictureColRow => Text(ProductPicturesImportStringKeys.ColRow);

    public string PictureColProduct => Text(ProductPicturesImportStringKeys.ColProduct);

    public string PictureColPicture => Text(ProductPicturesImportStringKeys.ColPicture);

    public string PictureColWhy => Text(ProductPicturesImportStringKeys.ColWhy);

    public string PictureHereHeading => Text(ProductPicturesImportStringKeys.HereHeading);

    /// <summary>
    /// Only non-zero counts produce a line, so the list can be empty while the check is shown;
    /// `HasPictureHere` relies on that.
    /// </summary>
    public IReadOnlyList<string> PictureHereLines
    {
        get
        {
            if (!HasPictureCheck || WidestPictures is not { } pictures) return Array.Empty<string>();
            var lines = new List<string>();
            if (pictures.GivenToExisting > 0)
                lines.Add(Localiser.Plural(ProductPicturesImportStringKeys.HereGiven, pictures.GivenToExisting,
                    Args(("count", services.Formatter.Count(pictures.GivenToExisting)))));
            if (pictures.KeepTheirOwn > 0)
                lines.Add(Localiser.Plural(ProductPicturesImportStringKeys.HereKept, pictures.KeepTheirOwn,
                    Args(("count", services.Formatter.Count(pictures.KeepTheirOwn)))));
            return lines;
        }
    }

    public bool HasPictureHere => PictureHereLines.Count > 0;

    public string PictureRoomHeading => Text(ProductPicturesImportStringKeys.RoomHeading);

    /// <summary>
    /// Yields two or three lines: the size and count line, an optional line joining free space and
    /// the other-computers note, then the time line.
    /// </summary>
    public IReadOnlyList<string> PictureRoomLines
    {
        get
        {
            if (!HasPictureCheck || WidestPictures is not { } pictures) return Array.Empty<string>();
            var lines = new List<string>
            {
                Localiser.Plural(ProductPicturesImportStringKeys.RoomSize, pictures.ToStore,
                    Args(("size", SizeText(pictures.EstimatedBytes)), ("count", services.Formatter.Count(pictures.ToStore)))),
            };
            var free = pictureFreeBytes is { } space
                ? Localiser.Text(ProductPicturesImportStringKeys.RoomFree, Args(("free", SizeText(space))))
                : string.Empty;
            var others = pictureOthers ? Text(ProductPicturesImportStringKeys.RoomOthers) : string.Empty;
            // Trimming removes the joining space when only one of the two parts is present, so a
            // lone part has no stray blank.
            if (free.Length + others.Length > 0) lines.Add((free + " " + others).Trim());
            lines.Add(TimeLine(pictureTime));
            return lines;
        }
    }

    public string PictureRoomFigure
    {
        get
        {
            if (WidestPictures is not { } pictures) return string.Empty;
            return Localiser.Text(ProductPicturesImportStringKeys.RoomFigure,
                Args(("size", SizeText(pictures.EstimatedBytes))));
        }
    }

    public string PictureRoomFor
    {
        get
        {
            if (WidestPictures is not { } pictures) return string.Empty;
            return Localiser.Plural(ProductPicturesImportStringKeys.RoomFor, pictures.ToStore,
                Args(("count", services.Formatter.Count(pictures.ToStore))));
        }
    }

    /// <summary>
    /// For example, 250 MB estimated against 1000 MB free gives 0.25; an estimate larger than the
    /// free space clamps to 1, and unknown or non-positive free space gives 0, which
    /// `HasPictureRoomShare` reads as no bar.
    /// </summary>
    public double PictureRoomShare
    {
        get
        {
            if (WidestPictures is not { } pictures || pictureFreeBytes is not { } space || space <= 0)
                return 0;
            return Math.Clamp((double)pictures.EstimatedBytes / space, 0, 1);
        }
    }

    /// <summary>Whether the room bar has a share to show.</summary>
    public bool HasPictureRoomShare => PictureRoomShare > 0;

    /// <summary>
    /// Everything after the size line; a list of one line or fewer gives an empty array.
    /// </summary>
    public IReadOnlyList<string> PictureRoomNotes
    {
        get
        {
            var lines = PictureRoomLines;
            return lines is null || lines.Count <= 1 ? Array.Empty<string>() : lines.Skip(1).ToArray();
        }
    }

    /// <summary>
    /// Null falls back to the generic time text, and anything under a minute gets its own text.
    /// Otherwise minutes round up, so 61.2 minutes becomes 62, and `Math.Min` keeps huge spans from
    /// overflowing the int cast.
    /// </summary>
    private string TimeLine(TimeSpan? time)
    {
        if (time is not { } found) return Text(ProductPicturesImportStringKeys.RoomTime);
        if (found < TimeSpan.FromMinutes(1)) return Text(ProductPicturesImportStringKeys.RoomTimeUnderMinute);
        var totalMinutes = (int)Math.Min(int.MaxValue, Math.Ceiling(found.TotalMinutes));
        return Localiser.Text(ProductPicturesImportStringKeys.RoomTimeAbout,
            Args(("time", LengthText(totalMinutes))));
    }

    /// <summary>
    /// For example, 62 minutes gives 1 hour and 2 minutes through the combined text, 120 gives the
    /// hours text alone, and 45 gives the minutes text alone.
    /// </summary>
    private string LengthText(int totalMinutes)
    {
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        if (hours == 0)
            return Localiser.Plural(ProductPicturesImportStringKeys.TimeMinutes, minutes,
                Args(("count", services.Formatter.Count(minutes))));
        var hoursText = Localiser.Plural(ProductPicturesImportStringKeys.TimeHours, hours,
            Args(("count", services.Formatter.Count(hours))));
        return minutes == 0
            ? hoursText
            : Localiser.Text(ProductPicturesImportStringKeys.TimeHoursAndMinutes, Args(
                ("hours", hoursText),
                ("minutes", Localiser.Plural(ProductPicturesImportStringKeys.TimeMinutes, minutes,
                    Args(("count", services.Formatter.Count(minutes)))))));
    }

    private static TimeSpan? TimePictures(CheckData data, ImportPictureTimer? timer)
    {
        // Without a timer, a fix-with-defaults assessment, or permission to attach, there is no time to
        // estimate and the caller shows the generic time line.
        if (timer is null
            || data.Pictures?.TryGetValue(ProductImportMode.FixWithDefaults, out var pictures) != true
            || pictures.IgnoredForPermission)
        {
            return null;
        }
        // Any estimate failure other than running out of memory becomes null, so the check shows
        // the generic time line instead of failing.
        try { return timer.Estimate(pictures.Files); }
        catch (Exception error) when (error is not OutOfMemoryException) { return null; }
    }

    public bool HasPictureRoom => HasPictureCheck && (WidestPictures?.ToStore ?? 0) > 0;

    /// <summary>What running the selected mode would store of pictures.</summary>
    private ImportPictureAssessment? JudgedPictures
    {
        get
        {
            var assessments = checkData?.Pictures;
            if (assessments is null) return null;
            // A selected mode with its own assessment decides; otherwise, among modes whose
            // selection has at least one product, the one storing the fewest pictures is taken,
            // and the fix-with-defaults assessment, the widest, is the fallback.
            if (selectedChoice is not null && assessments.TryGetValue(selectedChoice.Mode, out var judged))
                return judged;
            ImportPictureAssessment? widestWithWork = null;
            foreach (var (mode, assessment) in assessments)
            {
                // The strict comparison keeps the first mode met on a tie, and a mode with no
                // entry in `Selections` or with zero products is passed over.
                if (checkData!.Selections.TryGetValue(mode, out var selection) && selection.ProductCount > 0
                    && (widestWithWork is null || assessment.ToStore < widestWithWork.ToStore))
                {
                    widestWithWork = assessment;
                }
            }
            return widestWithWork ?? WidestPictures;
        }
    }

    /// <summary>Whether running this mode leaves the space margin intact; true when unknown.</summary>
    private bool PicturesFit(ProductImportMode mode)
    {
        if (pictureFreeBytes is not { } space) return true;
        // A mode without an assessment, or one ignored for permission, stores nothing here and so
        // counts as fitting.
        if (checkData?.Pictures?.TryGetValue(mode, out var assessment) != true || assessment.IgnoredForPermission)
            return true;
        return ImportPictureRules.HasRoomFor(assessment.ToStore, space);
    }

    /// <summary>
    /// Uses the judged assessment of the selected mode rather than the widest one; unknown free
    /// space never counts as short.
    /// </summary>
    public bool PictureRoomShort => HasPictureCheck && pictureFreeBytes is { } space
        && JudgedPictures is { } fit && !ImportPictureRules.HasRoomFor(fit.ToStore, space);

    public string PictureRoomShortText
    {
        get
        {
            // The three guards repeat `PictureRoomShort`'s checks, which the pattern matches need
            // anyway to bind `pictures` and `space` for the message.
            if (!PictureRoomShort || JudgedPictures is not { } pictures || pictureFreeBytes is not { } space)
                return string.Empty;
            return Localiser.Text(ProductPicturesImportStringKeys.RoomShort, Args(
                ("size", SizeText(pictures.EstimatedBytes)),
                ("free", SizeText(space)),
                ("margin", SizeText(524_288_000L))));
        }
    }

    /// <summary>
    /// A null callback or a failing one reads as no other computers, so a fault here only drops the
    /// note from the room lines.
    /// </summary>
    private static bool OtherComputersOf(Func<bool>? others)
    {
        if (others is null) return false;
        try { return others(); }
        catch (Exception error) when (error is not OutOfMemoryException) { return false; }
    }

    /// <summary>
    /// Returns null when there is no picture column. Permission is read once here, so the returned
    /// function keeps that answer even if permissions change later, and pictures attach only when
    /// both permission and `attachesHere` hold.
    /// </summary>
    private Func<ImportSelection, bool, ImportPictureAssessment>? PictureAssessment()
    {
        if (!HasPictureColumn) return null;
        // Falls back to probing files on disk when the services supply no probe.
        var probe = services.PictureProbe ?? new DiskPictureFileProbe();
        var assessor = new ImportPictureAssessor(probe, pictureFolder);
        var may = MayAttachPictures;
        return (selection, attachesHere) => assessor.Assess(selection, may && attachesHere);
    }

    /// <summary>
    /// A missing callback or a failure counts as attaching here. `CancellationToken.None` means the
    /// caller can't cancel this query.
    /// </summary>
    private static async Task<bool> AttachesHereOf(
        Func<CancellationToken, Task<bool>>? attach)
    {
        if (attach is null) return true;
        try { return await attach(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { return true; }
    }

    /// <summary>
    /// Fills the problem rows and breakdown only while the check step applies; otherwise both are
    /// reset to empty.
    /// </summary>
    private void RenderPictureCheck()
    {
        var pictures = WidestPictures;
        PictureProblems.Replace(pictures is not null && HasPictureCheck
            ? pictures.Problems.Select(PictureLineOf).ToArray()
            : Array.Empty<PictureProblemLine>(), true);
        pictureProblemBreakdown = pictures is null || !HasPictureCheck
            ? string.Empty : PictureBreakdown.Of(pictures.Problems, Localiser, services.Formatter);
    }

    public async Task DownloadAddedAsync(CancellationToken cancellationToken = default)
    {
        // Returns quietly when there is no finished selection or no picture run to report on.
        if (lastSelection is not { } selection || PictureRun is not { } pictures) return;
        // `calls` is raised for the whole export and lowered in `finally`, even on failure or
        // cancellation.
        calls++;
        try
        {
            var snapshot = pictures.Snapshot;
            var saving = snapshot.Status == PictureImportStatus.Running;
            // Only failures that created nothing are skipped; partly created rows stay in the
            // table with their picture outcome.
            var failedLines = outcomeResult is { } done
                ? done.Failures.Where(failure => !failure.PartlyCreated).Select(failure => failure.Line).ToHashSet()
                : new HashSet<int>();
            var problemByLine = new Dictionary<int, ImportPictureProblem>();
            // `TryAdd` keeps the first problem recorded for a line and ignores later ones for the
            // same line.
            foreach (var row in snapshot.NotAdded) problemByLine.TryAdd(row.Line, row.Problem);
            var rows = new List<IReadOnlyList<string>>();
            var lines = new List<int>();
            foreach (var unit in selection.WriteUnits)
            {
                if (failedLines.Contains(unit.Line)) continue;
                var picture = unit.Product.Picture;
                // Order matters: a blank picture cell reads as none before any problem lookup, a
                // recorded problem wins over success, and while the run is still running an
                // unproblematic row is reported as unknown rather than added.
                var why = picture.Length == 0 ? ProductPicturesImportStringKeys.OutcomeNone.Value
                    : problemByLine.TryGetValue(unit.Line, out var problem)
                        ? ProductPicturesImportStringKeys.ProblemKey(problem)?.Value ?? string.Empty
                        : saving ? ProductPicturesImportStringKeys.OutcomeUnknown.Value
                        : ProductPicturesImportStringKeys.OutcomeAdded.Value;
                // Cell order must match the header order given to `ProblemRowsTable` just below.
                rows.Add(new[] { LineText(unit.Line), unit.Product.Name, unit.Product.Sku, picture, why });
                lines.Add(unit.Line);
            }
            var table = new ProblemRowsTable(new[]
                    { "row", "product", "sku", PictureColumn, "problem" }, rows, lines);
            // The workbook is built off the UI thread; `ConfigureAwait(true)` returns to the
            // calling context before saving and reporting the result.
            var bytes = await Task.Run(() => services.BuildProblemRows(table), cancellationToken)
                .ConfigureAwait(true);
            await SaveAndSayAsync(TableExportFormat.Xlsx, Text(ProductPicturesImportStringKeys.DoneDownloadFileName),
                bytes, ProductsImportV2StringKeys.FileSaved, ProductsImportV2StringKeys.FileSaveFailed, cancellationToken)
                .ConfigureAwait(true);
        }
        finally { calls--; }
    }

    private void NotePictureRunState()
    {
        // A missing run is compared as all-false, so the change from having a run to having none
        // still triggers notices when it alters the flags.
        var state = PictureRun is { } pictures
            ? (pictures.IsShown, pictures.IsActive, pictures.IsFinal)
            : (false, false, false);
        // Notices go out only when one of the three flags differs from the last recorded tuple,
        // which avoids re-rendering the outcome card on every poll.
        if (state == pictureRunState) return;
        pictureRunState = state;
        Notify(nameof(LandingPictureRun));
        NotifyPictureOutcome();
    }

    /// <summary>
    /// Raises a change for each outcome-card binding that depends on the picture run.
    /// </summary>
    private void NotifyPictureOutcome()
    {
        Notify(nameof(OutcomePictureRun));
        Notify(nameof(ShowOutcomeCard));
        Notify(nameof(HasPictureResult));
        Notify(nameof(PictureResultRun));
        Notify(nameof(ShownTone));
        Notify(nameof(ShownHeadline));
        Notify(nameof(ShownMessage));
        Notify(nameof(ShownTiles));
        Notify(nameof(ShownPrimary));
        Notify(nameof(ShownSecondary));
        Notify(nameof(CanDownloadAdded));
        Notify(nameof(ShowImportAnother));
        Notify(nameof(ShowDone));
        Notify(nameof(DoneKey));
    }

    private Dictionary<string, string> CountArgs(int count) =>
        Args(("count", services.Formatter.Count(count)));
}
