namespace TalroVia.Presentation.Invoicing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Views;

/// <summary>
/// The common half for both invoice designs: the save folder, the numbered list of the
/// invoice's parts, the preview drawn off the UI thread and the sample invoice.
/// </summary>
[EditionFeature(Feature.GstInvoicing)]
public abstract partial class InvoicePageViewModel : SettingsPageViewModel
{
    /// <summary>Where the chosen folder is stored.</summary>
    protected static readonly SettingSpec FolderSpec = new(SettingsCatalog.InvoiceSaveFolder.Id,
        SetupInvoiceStringKeys.FolderLabel,
        SetupInvoiceStringKeys.FolderExplanation, null,
        SetupInvoiceStringKeys.FolderSynonyms, PermissionKey.For("settings.receipt"),
        Feature.GstInvoicing, false);

    private readonly SettingsAdministration administration;
    private readonly Func<UserActor?> actor;
    private readonly Func<bool> hasLogo;
    private readonly Func<bool, bool, InvoicePreview?> draw;
    private readonly Func<bool, bool, Task<CompletionDocumentResult>> openSample;
    private readonly bool spellsTotal;
    private bool logoKnown;
    private bool shopHasLogo;
    private int previewGeneration;
    private string savedFolder;
    private string folder;
    private InvoicePreview? preview;
    private bool opening;
    private string sampleStatus = string.Empty;
    private InlineNoticeTone sampleTone;
    private bool lastWasPermission;
    private bool lastWasLocked;

    /// <summary>
    /// The shared half of both invoice pages: the folder row and the saved folder, read from the
    /// settings in force for this scope, the step numbers, and the host's drawing and sample hooks.
    /// The page itself calls Initialise once its own rows and choices are in place.
    /// </summary>
    /// <param name="title">The page's own name.</param>
    /// <param name="draw">Draws the preview for a design (compact or not) and a logo choice.</param>
    /// <param name="openSample">Opens a sample invoice for a design and a logo choice.</param>
    /// <param name="defaultFolder">Where invoices are saved when no folder is set.</param>
    protected InvoicePageViewModel(
        ILocaliser localiser,
        ResourceKey title,
        ISettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        Func<UserActor?> actor,
        Func<bool> hasLogo,
        Func<bool, bool, InvoicePreview?> draw,
        Func<bool, bool, Task<CompletionDocumentResult>> openSample,
        SetupNavigator? navigator = null,
        string defaultFolder = "")
        : base(localiser, TalroVia.Presentation.Navigation.NavigationDestination.SetupInvoiceDesign, title, navigator)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(hasLogo);
        ArgumentNullException.ThrowIfNull(draw);
        ArgumentNullException.ThrowIfNull(openSample);
        Settings = settings;
        Context = context;
        this.administration = administration;
        this.actor = actor;
        this.hasLogo = hasLogo;
        this.draw = draw;
        this.openSample = openSample;
        spellsTotal = settings.Effective(SettingsCatalog.DocumentAmountInWords, in context).Value;
        savedFolder = folder = settings.Effective(SettingsCatalog.InvoiceSaveFolder, in context).Value.Trim();
        DefaultFolderText = defaultFolder ?? string.Empty;
        // The logo is the invoice's first part; the parts list numbers the rest from 2.
        LogoNumber = 1.ToString(System.Globalization.CultureInfo.CurrentCulture);
        StepDesign = 1.ToString(System.Globalization.CultureInfo.CurrentCulture);
        StepPrints = 2.ToString(System.Globalization.CultureInfo.CurrentCulture);
        StepFolder = 3.ToString(System.Globalization.CultureInfo.CurrentCulture);
        Parts = [];
        FolderRow = RegisterSetting(FolderSpec, IsFolderEdited, HasFolder, ClearFolder);
        RefreshWhenShown(ReloadAsync);
    }

    /// <summary>The current A4/A5 value, read when the picture or the sample is drawn.</summary>
    protected abstract bool CompactNow { get; }

    /// <summary>The current logo value on this page - what was last loaded or saved.</summary>
    protected abstract bool LogoNow { get; }

    /// <summary>The design being edited, for the sample's confirmation.</summary>
    protected abstract string DesignNameNow { get; }

    /// <summary>The settings the page reads from.</summary>
    protected ISettingsService Settings { get; }

    /// <summary>The scope the page's settings are read in.</summary>
    protected SettingScopeContext Context { get; }

    public string StepDesign { get; }

    public string StepPrints { get; }

    public string StepFolder { get; }

    public string LogoNumber { get; }

    /// <summary>The design card's heading.</summary>
    public string DesignHeading { get; private set; }

    /// <summary>The next-invoice label.</summary>
    public string NextInvoiceText { get; private set; }

    /// <summary>The prints card's heading.</summary>
    public string PrintsHeading { get; private set; }

    /// <summary>The prints order text.</summary>
    public string PrintsOrderText { get; private set; }

    /// <summary>The note under the prints.</summary>
    public string PrintsNote { get; private set; }

    /// <summary>The folder heading.</summary>
    public string FolderHeading { get; private set; }

    /// <summary>The folder note, which changes wording when the folder is left empty.</summary>
    public string FolderNoteText { get; private set; }

    /// <summary>The browse button.</summary>
    public string FolderBrowseText { get; private set; }

    /// <summary>The folder box's accessible name.</summary>
    public string FolderBoxName { get; private set; }

    /// <summary>The folder the prints fall back to when Folder is left empty.</summary>
    public string DefaultFolderText { get; }

    /// <summary>Whether this page lets the logo be chosen.</summary>
    public abstract bool CanChooseLogo { get; }

    /// <summary>The sample button's label.</summary>
    public string SampleButtonText { get; private set; }

    /// <summary>The preview's heading.</summary>
    public string PreviewHeading { get; private set; }

    /// <summary>The preview's paper label.</summary>
    public string PreviewPaper { get; private set; }

    /// <summary>The preview's tag.</summary>
    public string PreviewTag { get; private set; }

    /// <summary>The note under the preview, naming how many items it shows.</summary>
    public string PreviewNote { get; private set; }

    /// <summary>Shown when the preview could not be drawn.</summary>
    public string PreviewFailedText { get; private set; }

    /// <summary>What the image is called to a screen reader.</summary>
    public string PreviewImageName { get; private set; }

    /// <summary>The logo step's own name.</summary>
    public string LogoName { get; private set; }

    /// <summary>How the logo will appear on the invoice.</summary>
    public string LogoSummary { get; private set; }

    /// <summary>The invoice's parts, numbered from 2, in order.</summary>
    public IReadOnlyList<InvoicePartRow> Parts { get; private set; }

    /// <summary>The folder setting's row.</summary>
    public SettingRowViewModel FolderRow { get; }

    /// <summary>The folder invoices are saved to. Empty falls back to the default folder, not
    /// an error, so setting it to empty says so in the note.</summary>
    public string SaveFolder
    {
        get => folder;
        set
        {
            // Null and surrounding spaces are normalised to a trimmed string, so " " and empty
            // both mean the default folder, and an identical value raises no notifications.
            var next = value?.Trim() ?? string.Empty;
            if (string.Equals(folder, next, StringComparison.Ordinal))
            {
                return;
            }

            folder = next;
            Notify(nameof(SaveFolder));
            FolderNoteText = FolderNoteOf();
            Notify(nameof(FolderNoteText));
            // The page is re-checked after each edit so its dirty and save state follow the
            // folder.
            Reevaluate();
        }
    }

    /// <summary>The JPEG of the page the printer will draw, or <see langword="null"/> while it
    /// is still being drawn, or when it could not be.</summary>
    public byte[]? PreviewJpeg => preview?.Jpeg;

    /// <summary>Whether there is a preview to show.</summary>
    public bool HasPreview => preview is not null;

    /// <summary>Whether drawing the preview failed.</summary>
    public bool PreviewFailed => preview is null && logoKnown;

    /// <summary>Whether the shop has no logo to show.</summary>
    public bool ShowsLogoNone => logoKnown && !shopHasLogo;

    /// <summary>Whether Sample can open - false while one is already opening.</summary>
    public bool CanOpenSample => !opening;

    /// <summary>The line the sample's status shows.</summary>
    public string SampleStatus => sampleStatus;

    /// <summary>Whether there is a line to show at all.</summary>
    public bool HasSampleStatus => sampleStatus.Length > 0;

    /// <summary>What the sample's status line is wearing.</summary>
    public InlineNoticeTone SampleTone => sampleTone;

    /// <summary>Decides whether the shop has a logo and draws the preview off the UI thread.</summary>
    /// <remarks>
    /// Reads <see cref="CompactNow"/>/<see cref="LogoNow"/> on the calling thread, before handing
    /// the rest off.
    /// </remarks>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The A4/A5 and logo values are captured here on the calling thread, because the drawing
        // below runs elsewhere and must not read page state while it changes.
        var compact = CompactNow;
        var logo = LogoNow;
        // Each load takes a new generation number; a later load or redraw bumps it, so an older
        // draw that finishes late only records the logo answer and leaves the newer preview alone.
        var mine = ++previewGeneration;
        await LoadPageAsync(() => DrawPicture(compact, logo), drawn =>
        {
            // The logo answer is kept even from a stale draw, since whether the shop has a logo
            // does not depend on which design was drawn.
            logoKnown = true;
            shopHasLogo = drawn.HasLogo;
            if (mine == previewGeneration)
            {
                ApplyPreview(drawn.Preview);
            }
            else
            {
                // A stale draw still rebuilds the parts so the logo summary reflects the logo
                // answer just learned.
                RefreshParts();
            }
        }, cancellationToken);
    }

    /// <summary>Opens a sample invoice in the current design; a click while one is opening
    /// is ignored.</summary>
    public async Task OpenSampleAsync()
    {
        // A second click while a sample is opening returns at once; the flag is cleared only after
        // the open finishes or fails.
        if (opening)
        {
            return;
        }

        opening = true;
        SetSample(string.Empty, InlineNoticeTone.Info);
        Notify(nameof(CanOpenSample));
        CompletionDocumentResult result;
        try
        {
            // A thrown error is treated like a Failed outcome, so the button is always re-enabled
            // and a warning shown.
            result = await openSample(CompactNow, LogoNow).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result = new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty, false, false, false);
        }

        opening = false;
        Notify(nameof(CanOpenSample));
        if (result.Outcome == CompletionDocumentOutcome.Done)
        {
            SetSample(Localiser.Text(SetupInvoiceStringKeys.SampleOpened, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["design"] = DesignNameNow,
            }), InlineNoticeTone.Info);
        }
        else
        {
            SetSample(Localiser.Text(SetupInvoiceStringKeys.SampleFailed), InlineNoticeTone.Warning);
        }
    }

    /// <summary>The logo tick; this base page keeps none of its own.</summary>
    public virtual bool LogoTicked
    {
        get => LogoNow;
        set { }
    }

    /// <summary>Whether the logo tick is an unsaved edit.</summary>
    public virtual bool LogoChanged => false;

    /// <summary>Whether the comparison is shown beside the preview.</summary>
    public virtual bool ShowCompare => false;

    protected abstract IEnumerable<PendingWrite> ChoiceWrites();

    protected abstract void DiscardChoices();

    /// <summary>Called by a page when one of its choices changed: re-checks the page, rebuilds
    /// the parts and redraws the preview.</summary>
    protected void ChoiceChanged()
    {
        Reevaluate();
        RefreshParts();
        Notify(nameof(LogoTicked));
        Notify(nameof(LogoChanged));
        // Fire-and-forget redraw: the page re-checks and rebuilds the parts at once, and the
        // picture follows when the worker finishes.
        _ = RedrawAsync();
    }

    protected void CompareChanged()
    {
        Notify(nameof(ShowCompare));
    }

    /// <summary>Draws a preview on a worker thread; <see langword="null"/> when it could not be drawn.</summary>
    protected Task<InvoicePreview?> DrawOffThreadAsync(bool compact, bool logo)
    {
        // The draw is moved to the thread pool and any error except out-of-memory returns null
        // rather than faulting the task.
        return Task.Run<InvoicePreview?>(() =>
        {
            try
            {
                return draw(compact, logo);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return null;
            }
        });
    }

    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // The actor is read once, so every write in this save is made as the same user.
        var who = actor();
        if (who is null)
        {
            // Signed out: nothing is written and the choices stay on screen.
            return new SettingsSaveResult(0, DirtyCount, true, false);
        }

        var applied = 0;
        var refused = 0;
        var onlyPermission = true;
        var licenceLocked = false;
        // The folder is copied before the writes, so the saved callback records the value that was
        // written even if the box changes during the awaits.
        var chosenFolder = folder;
        var writes = new List<PendingWrite>(ChoiceWrites())
        {
            new(FolderRow, FolderSpec.Id, SettingValue.FromText(chosenFolder), () => savedFolder = chosenFolder),
        };
        // Only dirty rows are written, and the list is copied first; a write that fails leaves its
        // saved value untouched, so discard still returns to what was stored.
        foreach (var (row, id, value, saved) in writes.ToArray().Where(candidate => candidate.Row.IsDirty))
        {
            if (await WriteAsync(who, id, value, cancellationToken))
            {
                applied++;
                saved();
            }
            else
            {
                refused++;
                // The refusal counts as permission-only only if every refused write was refused
                // for permission; e.g. one permission refusal and one licence refusal gives false
                // here but sets the licence flag.
                onlyPermission &= lastWasPermission;
                licenceLocked |= lastWasLocked;
            }
        }

        // With nothing refused the permission flag is false, even though onlyPermission starts
        // true.
        return new SettingsSaveResult(applied, refused, refused > 0 && onlyPermission, licenceLocked);
    }

    protected override void DiscardCore()
    {
        // Discard restores the last saved folder and then lets the page drop its own choices
        // before the parts and preview are rebuilt from the restored values.
        folder = savedFolder;
        Notify(nameof(SaveFolder));
        FolderNoteText = FolderNoteOf();
        Notify(nameof(FolderNoteText));
        DiscardChoices();
        RefreshParts();
        Notify(nameof(LogoTicked));
        Notify(nameof(LogoChanged));
        // The redraw is not awaited; its generation check keeps a late result from overwriting a
        // newer one.
        _ = RedrawAsync();
    }

    protected override void Resolve()
    {
        base.Resolve();
        DesignHeading = Localiser.Text(SetupInvoiceStringKeys.CardDesign);
        NextInvoiceText = Localiser.Text(SetupInvoiceStringKeys.NextInvoice);
        PrintsHeading = Localiser.Text(SetupInvoiceStringKeys.PrintsHeading);
        PrintsOrderText = Localiser.Text(SetupInvoiceStringKeys.PrintsOrder);
        // The logo note is put in front only on pages that let the logo be chosen.
        PrintsNote = CanChooseLogo
            ? Localiser.Text(SetupInvoiceStringKeys.PrintsLogoNote) + " "
                + Localiser.Text(SetupInvoiceStringKeys.PrintsNote)
            : Localiser.Text(SetupInvoiceStringKeys.PrintsNote);
        FolderHeading = Localiser.Text(SetupInvoiceStringKeys.CardFolder);
        FolderNoteText = FolderNoteOf();
        FolderBrowseText = Localiser.Text(SetupInvoiceStringKeys.FolderBrowse);
        FolderBoxName = Localiser.Text(SetupInvoiceStringKeys.FolderBoxName);
        SampleButtonText = Localiser.Text(SetupInvoiceStringKeys.SampleButton);
        PreviewHeading = Localiser.Text(SetupInvoiceStringKeys.CardPreview);
        PreviewPaper = Localiser.Text(SetupInvoiceStringKeys.PreviewPaper);
        PreviewTag = Localiser.Text(SetupInvoiceStringKeys.PreviewTag);
        PreviewFailedText = Localiser.Text(SetupInvoiceStringKeys.PreviewFailed);
        PreviewImageName = Localiser.Text(SetupInvoiceStringKeys.PreviewImageName);
        PreviewNote = PreviewNoteOf(preview);
        LogoName = Localiser.Text(SetupInvoiceStringKeys.PartLogo);
        BuildParts();
    }

    private string FolderNoteOf()
    {
        // A folder invoices can be saved in needs no second sentence; any other falls back to the default.
        if (CanSaveIn(folder))
        {
            return Localiser.Text(SetupInvoiceStringKeys.FolderNote);
        }

        var fallback = new Dictionary<string, string>(StringComparer.Ordinal) { ["folder"] = DefaultFolderText };
        return Localiser.Text(SetupInvoiceStringKeys.FolderNote) + " "
            + Localiser.Text(folder.Length == 0
                    ? SetupInvoiceStringKeys.FolderEmptyNote
                    : SetupInvoiceStringKeys.FolderFallbackNote, fallback);
    }

    /// <summary>Whether invoices are saved in <paramref name="chosen"/>, by the rule the invoice's own save
    /// follows (HostCompletionDocuments.InvoiceFolder): a full path that is a folder or can be made one. A folder
    /// made to find out is taken away again, so typing a path leaves no folders behind.</summary>
    private static bool CanSaveIn(string chosen)
    {
        try
        {
            if (chosen.Length == 0 || !Path.IsPathRooted(chosen))
            {
                return false;
            }

            if (Directory.Exists(chosen))
            {
                return true;
            }

            var missing = new DirectoryInfo(chosen);
            while (missing.Parent is { Exists: false } parent)
            {
                missing = parent;
            }

            Directory.CreateDirectory(chosen);
            missing.Delete(recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private string PreviewNoteOf(InvoicePreview? drawn) => drawn is null
        ? string.Empty
        : Localiser.Text(SetupInvoiceStringKeys.PreviewNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = drawn.Items.ToString(System.Globalization.CultureInfo.CurrentCulture),
        });

    private void BuildParts()
    {
        var compact = CompactNow;
        // No logo on the shop wins over the tick; otherwise an unticked logo is off, and a ticked
        // one is small on compact paper and beside the shop on full.
        LogoSummary = Localiser.Text(ShowsLogoNone
                ? SetupInvoiceStringKeys.PartLogoNone
                : !LogoNow
                    ? SetupInvoiceStringKeys.PartLogoOff
                    : compact
                        ? SetupInvoiceStringKeys.PartLogoSmall
                        : SetupInvoiceStringKeys.PartLogoBeside);
        var steps = new[]
        {
            (SetupInvoiceStringKeys.PartShop,
                compact ? SetupInvoiceStringKeys.PartShopCompact : SetupInvoiceStringKeys.PartShopSummary),
            (SetupInvoiceStringKeys.PartDetails, SetupInvoiceStringKeys.PartDetailsSummary),
            (SetupInvoiceStringKeys.PartBillTo, SetupInvoiceStringKeys.PartBillToSummary),
            (SetupInvoiceStringKeys.PartItems, SetupInvoiceStringKeys.PartItemsSummary),
            (SetupInvoiceStringKeys.PartTotals, SetupInvoiceStringKeys.PartTotalsSummary),
            (SetupInvoiceStringKeys.PartPayment, SetupInvoiceStringKeys.PartPaymentSummary),
            (SetupInvoiceStringKeys.PartWords, spellsTotal ? SetupInvoiceStringKeys.PartWordsOn : SetupInvoiceStringKeys.PartWordsOff),
            (SetupInvoiceStringKeys.PartFoot, SetupInvoiceStringKeys.PartFootSummary),
        };
        var rows = new List<InvoicePartRow>();
        // Parts are numbered from 2, so the eight rows read 2 to 9; e.g. the totals part, fifth in
        // the list, is labelled "5+2" = 7.
        rows.AddRange(steps.Select((part, index) =>
            new InvoicePartRow((index + 2).ToString(System.Globalization.CultureInfo.CurrentCulture),
                Localiser.Text(part.Item1), Localiser.Text(part.Item2))));
        Parts = rows.AsReadOnly();
    }

    private void RefreshParts()
    {
        BuildParts();
        Notify(nameof(LogoSummary));
        Notify(nameof(Parts));
        Notify(nameof(ShowsLogoNone));
    }

    private async Task<bool> WriteAsync(UserActor who, string id, SettingValue value,
        CancellationToken cancellationToken)
    {
        var outcome = await administration.ChangeAsync(who,
            new SettingChange(id, SettingScope.Business, Guid.Empty, value, false), cancellationToken);
        // A write counts as applied when the guard allows it and the value was stored or already
        // equal, so saving an unchanged value is not a refusal.
        var applied = outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict is
            SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange;
        // These two flags describe only the most recent write and are read right after it by the
        // save loop.
        lastWasPermission = !applied && outcome.Verdict == GuardVerdict.PermissionDenied;
        lastWasLocked = !applied && outcome.Verdict == GuardVerdict.LicenceLocked;
        return applied;
    }

    private void SetSample(string text, InlineNoticeTone tone)
    {
        sampleStatus = text;
        sampleTone = tone;
        Notify(nameof(SampleStatus));
        Notify(nameof(HasSampleStatus));
        Notify(nameof(SampleTone));
    }

    /// <summary>Decides the logo question and draws the picture together, so neither runs on
    /// the UI thread.</summary>
    private Drawing DrawPicture(bool compact, bool logo)
    {
        // The logo check runs inside the worker, so its cost never falls on the UI thread; its
        // answer survives even when drawing throws.
        var found = hasLogo();
        try
        {
            // Any failure except running out of memory becomes a null preview, so a bad design
            // shows the failed state instead of faulting the page.
            return new Drawing(found, draw(compact, logo));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new Drawing(found, null);
        }
    }

    private async Task RedrawAsync()
    {
        var compact = CompactNow;
        var logo = LogoNow;
        // Same generation rule as loading: if another redraw started while this one ran, its
        // result is dropped so quick edits never leave an older picture on screen.
        var mine = ++previewGeneration;
        Drawing drawn;
        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI context, where the
            // notifications below must be raised.
            drawn = await Task.Run(() => DrawPicture(compact, logo)).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // If the worker itself fails, the last known logo answer is kept and the preview
            // becomes null, which shows the failed text once the logo is known.
            drawn = new Drawing(shopHasLogo, null);
        }

        if (mine != previewGeneration)
        {
            return;
        }

        logoKnown = true;
        shopHasLogo = drawn.HasLogo;
        ApplyPreview(drawn.Preview);
    }

    private void ApplyPreview(InvoicePreview? drawn)
    {
        // The note is recomputed from the new preview, becoming empty when drawing failed.
        preview = drawn;
        PreviewNote = PreviewNoteOf(preview);
        Notify(nameof(PreviewJpeg));
        Notify(nameof(HasPreview));
        Notify(nameof(PreviewFailed));
        Notify(nameof(PreviewNote));
        RefreshParts();
    }

    private bool IsFolderEdited() => !string.Equals(folder, savedFolder, StringComparison.Ordinal);

    private bool HasFolder() => folder.Length > 0;

    private void ClearFolder() => SaveFolder = string.Empty;

    private Task ReloadAsync() => LoadAsync();

    protected sealed record PendingWrite(SettingRowViewModel Row, string Id, SettingValue Value, Action Saved);

    /// <summary>The picture and the logo question both, so both are decided off-dispatcher.</summary>
    private sealed record Drawing(bool HasLogo, InvoicePreview? Preview);
}
