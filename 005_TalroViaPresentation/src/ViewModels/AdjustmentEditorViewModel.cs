using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The correction editor on the Adjustments page: where the stock is, why it moves, a note, and one line per
/// product with what it comes to. Posting writes one adjustment document through the create operation and hands its
/// number to the page.
/// </summary>
public sealed class AdjustmentEditorViewModel : LocalisedViewModel
{
    private readonly AdjustmentPageServices services;
    private readonly Func<Guid, string, Task> posted;
    private readonly INotifier notifier;
    private readonly Guid clientKey;
    private AdjustmentLocationChoice? location;
    private AdjustmentReasonChoiceViewModel? reason;
    private string note = string.Empty;
    private string refusal = string.Empty;
    private bool busy;
    private bool edited;

    /// <param name="posted">Told the new document's uid and number once it is written.</param>
    /// <param name="locations">The places stock may be corrected at, when the page has read them; read from the
    /// services otherwise.</param>
    public AdjustmentEditorViewModel(ILocaliser localiser, IValueFormatter formatter, AdjustmentPageServices services,
        Func<Guid, string, Task> posted, IReadOnlyList<AdjustmentLocationChoice>? locations, INotifier? notifier)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(posted);
        Localiser = localiser;
        Formatter = formatter;
        this.services = services;
        this.posted = posted;
        this.notifier = notifier ?? NullNotifier.Instance;
        // One key per editor, so a post pressed twice is written once.
        clientKey = services.NewClientKey();
        foreach (var place in locations ?? services.Locations()) Locations.Add(place);
        location = Locations.FirstOrDefault();
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>Where the correction may be made.</summary>
    public ObservableCollection<AdjustmentLocationChoice> Locations { get; } = new();

    /// <summary>Why stock moves; the first is chosen until one is picked.</summary>
    public ObservableCollection<AdjustmentReasonChoiceViewModel> Reasons { get; } = new();

    /// <summary>One line per product being corrected.</summary>
    public ObservableCollection<AdjustmentLineViewModel> Lines { get; } = new();

    /// <summary>Where the products come from for a new line.</summary>
    public IProductPicking? ProductSource => services.Picking;

    public AdjustmentLocationChoice? Location
    {
        get => location;
        set
        {
            // The lines' on-hand figures belong to one place, so the place is fixed once a line is on the editor.
            if (value is null || Equals(value, location) || Lines.Count > 0) return;
            location = value;
            Touch();
        }
    }

    public AdjustmentReasonChoiceViewModel? Reason
    {
        get => reason;
        set
        {
            if (value is null || Equals(value, reason)) return;
            reason = value;
            foreach (var line in Lines) line.ReasonChanged();
            Touch();
        }
    }

    public string Note
    {
        get => note;
        set
        {
            note = value ?? string.Empty;
            Touch();
        }
    }

    public string Title { get; private set; } = string.Empty;
    public string LocationLabel { get; private set; } = string.Empty;
    public string ReasonLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;
    public string NoteHint { get; private set; } = string.Empty;
    public string LinesHeading { get; private set; } = string.Empty;
    public string OnHandLabel { get; private set; } = string.Empty;
    public string ChangeLabel { get; private set; } = string.Empty;
    public string AfterLabel { get; private set; } = string.Empty;
    public string CostEachLabel { get; private set; } = string.Empty;
    public string ValueLabel { get; private set; } = string.Empty;
    public string RemoveLabel { get; private set; } = string.Empty;
    public string PostLabel { get; private set; } = string.Empty;

    /// <summary>Why the last post was refused, or empty.</summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    public bool IsBusy => busy;

    /// <summary>Whether anything was entered that leaving would lose.</summary>
    public bool IsDirty => edited || Lines.Count > 0;

    public bool CanPost => !busy && Lines.Count > 0 && location is not null && reason is not null;

    /// <summary>
    /// Adds a line for <paramref name="productUid"/>, read at the chosen place; a product already on the editor
    /// is not added twice.
    /// </summary>
    public async Task<AdjustmentLineViewModel?> AddProductAsync(Guid productUid, CancellationToken cancellationToken = default)
    {
        if (busy || location is not { } place) return null;
        if (Lines.FirstOrDefault(line => line.Facts.ProductUid == productUid) is { } already) return already;
        var outcome = await services.Line.InvokeAsync(services.Actors.BeginActionAs(),
            new AdjustmentLineQuery(productUid, place.Uid), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } facts)
        {
            SetRefusal(Localiser.Text(outcome.Verdict == GuardVerdict.NotCoordinator
                ? AdjustmentsStringKeys.NotCoordinator : AdjustmentsStringKeys.Denied));
            return null;
        }
        var packs = services.PackStock?.Read([productUid]);
        var added = new AdjustmentLineViewModel(Localiser, Formatter, facts, services.BatchesInBuild, services.SerialsInBuild,
            () => reason?.Reason, () => { SetRefusal(string.Empty); Touch(); }, packs);
        Lines.Add(added);
        Touch();
        return added;
    }

    /// <summary>
    /// Opens the editor on what an inventory intent names: its reason where it gives one, and a line for each of
    /// its products, with the batch or unit it points at already chosen.
    /// </summary>
    public async Task PrefillAsync(StockIntent intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.Reason is { } wanted && Reasons.FirstOrDefault(choice => choice.Reason == wanted) is { Name: not null } found)
            Reason = found;
        var products = intent.ProductUids.Count > 0 ? intent.ProductUids
            : intent.ProductUid is { } one ? [one] : [];
        // A named unit is taken out where it sits: the editor opens at the first place whose line lists it.
        if (intent.SerialUid is { } named && intent.ProductUid is { } held && location is { } first)
            foreach (var place in Locations)
            {
                location = place;
                if ((await AddProductAsync(held, cancellationToken).ConfigureAwait(true))?.Units.Any(unit => unit.Uid == named) == true) break;
                Lines.Clear();
                location = first;
            }
        Notify(nameof(Location));
        foreach (var productUid in products)
        {
            if (await AddProductAsync(productUid, cancellationToken).ConfigureAwait(true) is not { } line) continue;
            if (intent.BatchUid is { } batch) line.ChooseBatch(batch);
            if (intent.SerialUid is { } unit) line.ChooseUnit(unit);
        }
        edited = false;
        Notify(nameof(IsDirty));
    }

    /// <summary>Takes a line off the editor.</summary>
    public void Remove(AdjustmentLineViewModel line)
    {
        if (busy || !Lines.Remove(line)) return;
        Touch();
    }

    /// <summary>
    /// Writes the correction: every line must read, a reason must be chosen. The document's number goes to the
    /// page; a line that can't be read is refused on that line only, any other refusal stays on the editor, naming the
    /// line it concerns where there is one.
    /// </summary>
    public async Task<AdjustmentPostResult> PostAsync(CancellationToken cancellationToken = default)
    {
        if (busy) return AdjustmentPostResult.Refused;
        if (reason is not { } why) return Refuse(Localiser.Text(AdjustmentsStringKeys.NeedReason));
        if (location is not { } place || Lines.Count == 0) return Refuse(Localiser.Text(AdjustmentsStringKeys.NeedLines));
        var requests = new List<AdjustmentLineRequest>(Lines.Count);
        foreach (var line in Lines)
        {
            if (!line.TryBuild(out var request, out var sentence))
            {
                return Refuse(sentence, line);
            }
            requests.Add(request);
        }

        busy = true;
        Touch();
        try
        {
            var actor = services.Actors.BeginActionAs();
            var attempt = new NewAdjustment(place.Uid, why.Reason, note.Trim(), requests, ClientKey: clientKey);
            var outcome = await services.Create.InvokeAsync(actor, attempt, cancellationToken).ConfigureAwait(true);
            // Above the signed-in limit, or for a reason that always needs a second person, the broker is asked once, and
            // the same adjustment is written with the approver it named.
            if (outcome.Verdict == GuardVerdict.ApprovalRequired
                || outcome is { Verdict: GuardVerdict.Executed, Result.Verdict: AdjustmentVerdict.RefusedSecondPersonRequired })
            {
                var products = string.Join(", ", Lines.Select(line => line.ProductName));
                var approval = AdjustmentReasons.AlwaysNeedsSecondPerson(why.Reason)
                    ? StockApprovalRequests.LossOrTheft(actor, outcome.RequestedScaledUnits, services.Currency, products)
                    : StockApprovalRequests.Adjustment(actor, outcome.RequestedScaledUnits, services.Currency, products);
                var approved = await services.Approvals.RequestAsync(actor, approval with
                {
                    PromptValues = new Dictionary<string, string>(StringComparer.Ordinal) { ["products"] = products, ["reason"] = why.Name },
                }, cancellationToken).ConfigureAwait(true);
                if (approved.MayProceed && approved.ApproverUid is { } approver)
                    outcome = await services.Create.InvokeAsync(actor, attempt with { ApprovedBy = approver }, cancellationToken).ConfigureAwait(true);
            }
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return Refuse(Localiser.Text(outcome.Verdict == GuardVerdict.NotCoordinator
                    ? AdjustmentsStringKeys.NotCoordinator : AdjustmentsStringKeys.Denied));
            }
            var written = outcome.Result;
            if (written.Verdict != AdjustmentVerdict.Applied)
            {
                var refused = written.RefusedLine >= 0 && written.RefusedLine < Lines.Count ? Lines[written.RefusedLine] : null;
                var sentence = AdjustmentsPageText.Verdict(Localiser, written.Verdict, refused?.ProductName ?? string.Empty);
                refused?.Refuse(sentence);
                return Refuse(sentence);
            }
            refusal = string.Empty;
            edited = false;
            await posted(written.DocumentUid, written.DocumentNumber).ConfigureAwait(true);
            return AdjustmentPostResult.Posted;
        }
        finally
        {
            busy = false;
            Touch();
        }
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = Localiser.Text(AdjustmentsStringKeys.EditorTitle);
        LocationLabel = Localiser.Text(AdjustmentsStringKeys.LocationLabel);
        ReasonLabel = Localiser.Text(AdjustmentsStringKeys.ReasonLabel);
        NoteLabel = Localiser.Text(AdjustmentsStringKeys.NoteLabel);
        NoteHint = Localiser.Text(AdjustmentsStringKeys.NoteHint);
        LinesHeading = Localiser.Text(AdjustmentsStringKeys.LinesHeading);
        OnHandLabel = Localiser.Text(AdjustmentsStringKeys.LineOnHand);
        ChangeLabel = Localiser.Text(AdjustmentsStringKeys.LineChange);
        AfterLabel = Localiser.Text(AdjustmentsStringKeys.LineAfter);
        CostEachLabel = Localiser.Text(AdjustmentsStringKeys.LineCostEach);
        ValueLabel = Localiser.Text(AdjustmentsStringKeys.LineValue);
        RemoveLabel = Localiser.Text(AdjustmentsStringKeys.LineRemove);
        PostLabel = Localiser.Text(AdjustmentsStringKeys.Post);
        var chosen = reason?.Reason;
        Reasons.Clear();
        foreach (var each in AdjustmentReasons.Selectable)
            Reasons.Add(new AdjustmentReasonChoiceViewModel(each, Localiser.Text(ResourceKey.For(MovementReasons.ResourceKeyOf(each)))));
        reason = Reasons.Where(choice => choice.Reason == chosen).Select(choice => (AdjustmentReasonChoiceViewModel?)choice).FirstOrDefault()
            ?? (Reasons.Count > 0 ? Reasons[0] : null);
    }

    private AdjustmentPostResult Refuse(string sentence, AdjustmentLineViewModel? line = null)
    {
        // A line given here shows the refusal on that line only; any other shows on the editor.
        line?.Refuse(sentence);
        SetRefusal(line is null ? sentence : string.Empty);
        notifier.Warning(sentence);
        return AdjustmentPostResult.Refused;
    }

    private void SetRefusal(string sentence)
    {
        refusal = sentence;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    private void Touch()
    {
        edited = true;
        Notify(string.Empty);
    }
}
