/*
 * Runs the page that spreads a parent product's stock that sits on no variant across its variants,
 * and writes off what remains. Each load reads a breakdown, and Build turns it into Sources, one
 * per place's plain stock or lot with stock, each a header followed by one cell per variant, plus
 * serial unit lines, all laid flat in Lines. Every edit calls Recompute, which flags over-filled
 * sources and refreshes the left text and action flags. SaveAsync sends shares and unit moves as
 * one request; AdjustRestOutAsync may save first, then writes off the rest. A null stock means
 * nothing is loaded.
 */
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalroVia.Presentation.Features.Variants;

[EditionFeature(Feature.ProductVariants)]
public sealed class DistributeStockViewModel : LocalisedViewModel
{
    private readonly DistributeStockServices services;
    /// <summary>
    /// Rebuilt by Build, one entry per place's plain stock or lot holding more than zero; unit
    /// lines are not in it, so AnyOver never checks units against an amount.
    /// </summary>
    private List<Source> sources = [];
    /// <summary>
    /// One line per serial unit across all places, in Lines order; Recompute counts them and
    /// SaveCoreAsync turns their picks into moves.
    /// </summary>
    private List<DistributeUnitLine> unitLines = [];
    /// <summary>
    /// The breakdown from the last successful read; Close sets it to null, which CanSave,
    /// CanAdjustRestOut, Recompute and the save and write-off paths all treat as nothing loaded.
    /// </summary>
    private ParentStockBreakdown? stock;
    private Guid parentUid;
    /// <summary>
    /// Sent with each distribution request and renewed only on open and after a write that moved
    /// stock, so a retry after a refusal sends the same key.
    /// </summary>
    private Guid distributeKey = Guid.NewGuid();
    /// <summary>
    /// Passed to the write-off; renewed on open and only after a Posted verdict, so another try
    /// after any other verdict sends the same key.
    /// </summary>
    private Guid adjustKey = Guid.NewGuid();
    private bool isOpen;
    private bool isBusy;
    private string leftText = string.Empty;
    private string message = string.Empty;
    /// <summary>
    /// Only a chosen reason enables the write-off; each open resets it to null.
    /// </summary>
    private DistributeReasonChoice? selectedReason;

    public DistributeStockViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        DistributeStockServices services)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        Localiser = localiser;
        Formatter = formatter;
        this.services = services;
        // Fills the fixed texts and the reason list now, so they exist before the first open; the
        // subtitle and left text wait for a breakdown.
        Resolve();
    }

    /// <summary>
    /// Raised after a save that moved stock and after each write-off call that returns, posted or
    /// not, each time after the reload.
    /// </summary>
    public event EventHandler? StockChanged;
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    /// <summary>
    /// Ordered as Build adds them: per place, the plain-stock header and its cells, then each lot
    /// header and its cells, then a units heading and the unit lines.
    /// </summary>
    public ObservableCollection<DistributeLine> Lines { get; } = [];
    public IReadOnlyList<DistributeReasonChoice> Reasons { get; private set; } = [];
    public string TitleText { get; private set; } = string.Empty;
    public string SubtitleText { get; private set; } = string.Empty;
    public string SaveText { get; private set; } = string.Empty;
    public string EscapeKeyText { get; private set; } = string.Empty;
    public string CloseText { get; private set; } = string.Empty;
    public string AdjustText { get; private set; } = string.Empty;
    public string AdjustHintText { get; private set; } = string.Empty;
    public string ReasonLabelText { get; private set; } = string.Empty;
    public string ReasonPlaceholderText { get; private set; } = string.Empty;
    public string NotSoldText { get; private set; } = string.Empty;
    public string ReadingText { get; private set; } = string.Empty;

    /// <summary>
    /// Any assignment, even of the same reason, raises both notices; the write-off needs a reason,
    /// so CanAdjustRestOut changes with it.
    /// </summary>
    public DistributeReasonChoice? SelectedReason
    {
        get => selectedReason;
        set
        {
            selectedReason = value;
            Notify(nameof(SelectedReason));
            Notify(nameof(CanAdjustRestOut));
        }
    }

    public bool IsOpen
    {
        get => isOpen;
        private set
        {
            isOpen = value;
            Notify(nameof(IsOpen));
        }
    }

    /// <summary>
    /// Both action flags read the busy field, so each change also notifies CanSave and
    /// CanAdjustRestOut.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            isBusy = value;
            Notify(nameof(IsBusy));
            Notify(nameof(CanSave));
            Notify(nameof(CanAdjustRestOut));
        }
    }

    public Guid ParentUid => parentUid;

    public string LeftText
    {
        get => leftText;
        private set
        {
            leftText = value;
            Notify(nameof(LeftText));
        }
    }

    public string Message
    {
        get => message;
        private set
        {
            message = value;
            Notify(nameof(Message));
            Notify(nameof(HasMessage));
        }
    }

    public bool HasMessage => message.Length > 0;

    /// <summary>
    /// All four must hold: typed amounts whose base total exceeds one source's Available make
    /// AnyOver true, and saving stays disabled until the text changes.
    /// </summary>
    public bool CanSave => !isBusy && stock is not null && HasInput && !AnyOver;

    /// <summary>
    /// Uses the off-variant amount from the last read, so typed but unsaved amounts do not lower
    /// it; a breakdown with nothing off-variant disables the write-off.
    /// </summary>
    public bool CanAdjustRestOut
        => !isBusy && stock is not null && selectedReason is not null && StillHeld(stock) > 0;

    /// <summary>
    /// Cells count through BaseOf, so unreadable, zero or negative text adds nothing; a unit line
    /// whose choice is anything but the leave choice, whose uid is Guid.Empty, also counts.
    /// </summary>
    private bool HasInput
        => TypedTotal() > 0 || unitLines.Any(each => each.Selected.Uid != Guid.Empty);

    /// <summary>
    /// Compares each source's typed base total with its own Available, so one over-filled lot
    /// blocks saving even when the grand total fits.
    /// </summary>
    private bool AnyOver => sources.Any(each => Typed(each) > each.Available);

    /// <summary>
    /// Each open starts with fresh keys, no message and no reason; IsOpen is set before the read,
    /// and ReloadAsync closes the page again if the read fails.
    /// </summary>
    public async Task OpenAsync(Guid productUid)
    {
        parentUid = productUid;
        distributeKey = Guid.NewGuid();
        adjustKey = Guid.NewGuid();
        Message = string.Empty;
        SelectedReason = null;
        IsOpen = true;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the given product on its own, without touching the page's state; returns empty for
    /// users without ProductEdit, for a failed read, or when nothing is off-variant.
    /// </summary>
    public async Task<string> BannerAsync(Guid productUid)
    {
        if (!services.Actors.BeginActionAs().Permissions.Has(Permissions.ProductEdit))
        {
            return string.Empty;
        }

        ParentStockBreakdown? read = await ReadAsync(productUid).ConfigureAwait(true);
        return read is not null && read.NotOnAnyVariant.ScaledUnits > 0
            ? Localiser.Text(
                DistributeStockStringKeys.Banner,
                Words(("quantity", Held(read.NotOnAnyVariant.ScaledUnits, read.OwnUnit))))
            : string.Empty;
    }

    /// <summary>
    /// Drops the breakdown and all lines, so Recompute, CanSave and CanAdjustRestOut see nothing
    /// loaded until the next read.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        stock = null;
        sources = [];
        unitLines = [];
        Lines.Clear();
        Message = string.Empty;
    }

    public async Task<bool> SaveAsync()
    {
        // Only the nothing-typed case with a breakdown loaded gets a message; busy, nothing loaded
        // or over-filled sources return false quietly, the last already marked on the headers.
        if (!CanSave)
        {
            if (stock is not null && !HasInput)
            {
                Message = Localiser.Text(DistributeStockStringKeys.NothingTyped);
            }

            return false;
        }

        // Holds busy through the whole write, including the reload inside it, so both actions stay
        // disabled; finally clears it even if the write throws.
        IsBusy = true;
        try
        {
            return await SaveCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> AdjustRestOutAsync()
    {
        // Unlike SaveAsync this does not test CanAdjustRestOut, so a missing reason reaches the
        // next check and gets a message.
        if (stock is null || isBusy)
        {
            return false;
        }

        DistributeReasonChoice? reason = selectedReason;
        if (reason is null)
        {
            Message = Localiser.Text(DistributeStockStringKeys.NeedReason);
            return false;
        }

        IsBusy = true;
        try
        {
            // Typed amounts are saved first so they go to variants rather than out; when any
            // source is over, the typed amounts are not saved and the write-off covers everything
            // still off-variant.
            if (HasInput && !AnyOver && !await SaveCoreAsync().ConfigureAwait(true))
            {
                return false;
            }

            // The save closes the screen when nothing is left off-variant, so there is nothing
            // more to write off.
            if (stock is null)
            {
                return true;
            }

            // Reads again rather than using stock, so the write-off sees the quantities left after
            // the save above.
            ParentStockBreakdown? read = await ReadAsync(parentUid).ConfigureAwait(true);
            if (read is null)
            {
                return false;
            }

            // Sends the fresh breakdown, the chosen reason, the write-off key, the reason's
            // localised name and the product's name.
            AdjustMainStockOutResult result = await services.AdjustOut
                .RunAsync(
                    read,
                    reason.Reason,
                    string.Empty,
                    adjustKey,
                    reason.Name,
                    read.Name)
                .ConfigureAwait(true);
            // A product with nothing left to take out is treated as done and left silent, like a
            // successful write-off. Any verdict not listed falls back to a general refusal.
            Message = result.Verdict switch
            {
                AdjustMainStockOutVerdict.Posted => string.Empty,
                AdjustMainStockOutVerdict.NothingLeft => string.Empty,
                AdjustMainStockOutVerdict.NotPermitted => Localiser.Text(
                    DistributeStockStringKeys.AdjustNotPermitted),
                AdjustMainStockOutVerdict.ApprovalCancelled => Localiser.Text(
                    DistributeStockStringKeys.ApprovalCancelled),
                AdjustMainStockOutVerdict.ApprovalRefused => Localiser.Text(
                    DistributeStockStringKeys.ApprovalRefused),
                _ => Localiser.Text(DistributeStockStringKeys.AdjustRefused)
            };
            // Documents may be reported even when the verdict is not Posted, so the notice
            // depends on the list and not on the verdict.
            if (result.Documents.Count > 0)
            {
                services.Notifier.Info(Localiser.Text(
                    DistributeStockStringKeys.AdjustedOut,
                    Words(("documents", string.Join(", ", result.Documents)))));
            }

            if (result.Verdict == AdjustMainStockOutVerdict.Posted)
            {
                // Renewed only after a posting, so a retry after a cancelled or refused approval
                // sends the same key.
                adjustKey = Guid.NewGuid();
            }

            // The reload and the event run for every verdict that got this far, so the grid is
            // read again whatever the outcome.
            await ReloadAsync().ConfigureAwait(true);
            StockChanged?.Invoke(this, EventArgs.Empty);
            // Success here means the write-off happened or there was nothing left.
            return result.Verdict is AdjustMainStockOutVerdict.Posted or AdjustMainStockOutVerdict.NothingLeft;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each reason from AdjustMainStockOut.Reasons is paired, in that order, with text found
    /// through MovementReasons.ResourceKeyOf.
    /// </summary>
    protected override void Resolve()
    {
        TitleText = Localiser.Text(DistributeStockStringKeys.Title);
        SaveText = Localiser.Text(DistributeStockStringKeys.Save);
        CloseText = Localiser.Text(DistributeStockStringKeys.Close);
        EscapeKeyText = Localiser.Text(StringKeys.SalesKeyEscape);
        AdjustText = Localiser.Text(DistributeStockStringKeys.AdjustRestOut);
        AdjustHintText = Localiser.Text(DistributeStockStringKeys.AdjustHint);
        ReasonLabelText = Localiser.Text(DistributeStockStringKeys.ReasonLabel);
        ReasonPlaceholderText = Localiser.Text(DistributeStockStringKeys.ReasonPlaceholder);
        NotSoldText = Localiser.Text(DistributeStockStringKeys.NotSoldNote);
        ReadingText = Localiser.Text(DistributeStockStringKeys.Reading);
        List<DistributeReasonChoice> choices = [];
        choices.AddRange(AdjustMainStockOut.Reasons
            .Select(reason => new DistributeReasonChoice(
                reason,
                Localiser.Text(Localisation.ResourceKey.For(
                    MovementReasons.ResourceKeyOf(reason))))));
        Reasons = choices.AsReadOnly();
    }

    /// <summary>
    /// One fillable amount: plain stock at a place when Batch is null, or one lot there; Available
    /// is in base scaled units and Cells follow read.Variants order.
    /// </summary>
    private sealed class Source(
        Guid location,
        Guid? batch,
        long available,
        DistributeHeaderLine header,
        List<DistributeCellLine> cells)
    {
        public Guid Location { get; } = location;
        public Guid? Batch { get; } = batch;
        public long Available { get; } = available;
        public DistributeHeaderLine Header { get; } = header;
        public List<DistributeCellLine> Cells { get; } = cells;
    }

    /// <summary>
    /// Builds the placeholder words with ordinal keys; ToDictionary throws on a repeated key, so
    /// each call passes distinct names.
    /// </summary>
    private static Dictionary<string, string> Words(params (string Key, string Value)[] values)
        => values.ToDictionary(each => each.Key, each => each.Value, StringComparer.Ordinal);

    /// <summary>
    /// Runs the read on the thread pool and resumes on the caller's context; any verdict other than
    /// Executed gives null, which callers treat as a failed read.
    /// </summary>
    private async Task<ParentStockBreakdown?> ReadAsync(Guid uid)
    {
        UserActor actor = services.Actors.BeginActionAs();
        GuardedOutcome<ParentStockBreakdown> outcome = await Task.Run(
            () => services.Read.InvokeAsync(actor, uid)).ConfigureAwait(true);
        return outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
    }

    private async Task ReloadAsync()
    {
        // Keeps the caller's busy state, so a reload inside a save or write-off leaves busy set
        // until that caller's own finally clears it.
        bool wasBusy = isBusy;
        IsBusy = true;
        try
        {
            ParentStockBreakdown? read = await ReadAsync(parentUid).ConfigureAwait(true);
            if (read is null)
            {
                // A failed read closes the page rather than leaving old lines on screen.
                Close();
            }
            else
            {
                Build(read);
            }
        }
        finally
        {
            IsBusy = wasBusy;
        }
    }

    private void Build(ParentStockBreakdown read)
    {
        // Set first so the Recompute at the end works on this breakdown.
        stock = read;
        Unit own = read.OwnUnit;
        List<Source> newSources = [];
        List<DistributeLine> rows = [];
        List<DistributeUnitLine> units = [];
        // The first choice carries Guid.Empty and means the unit is left where it is; one array is
        // shared by every unit line.
        List<DistributeVariantChoice> choices = [new(Guid.Empty, Localiser.Text(DistributeStockStringKeys.LeaveUnit))];
        choices.AddRange(read.Variants.Select(each => new DistributeVariantChoice(each.Uid, each.Name)));
        DistributeVariantChoice[] choiceArray = [.. choices];

        foreach (ParentStockPlace place in read.Places)
        {
            // Plain stock of zero or less gets no header, and so no cells.
            if (place.Plain.ScaledUnits > 0)
            {
                newSources.Add(MakeSource(
                    read,
                    place.LocationUid,
                    null,
                    place.Plain.ScaledUnits,
                    Localiser.Text(
                        DistributeStockStringKeys.PlaceHeading,
                        Words(
                            ("place", place.LocationName),
                            ("held", Held(place.Plain.ScaledUnits, own)))),
                    rows));
            }

            foreach (ParentStockLot lot in place.Lots.Where(each => each.Quantity.ScaledUnits > 0))
            {
                // Lots with an expiry date use the dated heading, with the date formatted as a
                // business date; others use the plain lot heading.
                string title = lot.ExpiresOn is { } expires
                    ? Localiser.Text(
                        DistributeStockStringKeys.LotDatedHeading,
                        Words(
                            ("place", place.LocationName),
                            ("lot", lot.BatchNo),
                            ("date", Formatter.BusinessDate(expires)),
                            ("held", Held(lot.Quantity.ScaledUnits, own))))
                    : Localiser.Text(
                        DistributeStockStringKeys.LotHeading,
                        Words(
                            ("place", place.LocationName),
                            ("lot", lot.BatchNo),
                            ("held", Held(lot.Quantity.ScaledUnits, own))));
                newSources.Add(MakeSource(
                    read, place.LocationUid, lot.BatchUid, lot.Quantity.ScaledUnits, title, rows));
            }

            // Unit lines get only a heading, not a Source, so their picks are counted in Recompute
            // and never checked against an amount.
            if (place.Units.Count > 0)
            {
                rows.Add(new DistributeHeaderLine
                {
                    Title = Localiser.Text(
                        DistributeStockStringKeys.UnitsHeading,
                        Words(("place", place.LocationName)))
                });
                foreach (ParentStockUnit unit in place.Units)
                {
                    // A unit that cannot move gets the cannot-move hint and CanMove false;
                    // Recompute and SaveCoreAsync then leave its pick out.
                    DistributeUnitLine line = new(
                        unit.SerialUid,
                        unit.SerialNo,
                        unit.CanMove ? string.Empty : Localiser.Text(DistributeStockStringKeys.UnitCannotMove),
                        unit.CanMove,
                        choiceArray,
                        Recompute);
                    units.Add(line);
                    rows.Add(line);
                }
            }
        }

        // Lines is refilled one item at a time after the lists are swapped, so each add raises its
        // own change notice on the collection.
        sources = newSources;
        unitLines = units;
        Lines.Clear();
        foreach (DistributeLine line in rows)
        {
            Lines.Add(line);
        }

        // Set here rather than in Resolve since it needs the product name and the off-variant
        // amount, shown in the product's own unit.
        SubtitleText = Localiser.Text(
            DistributeStockStringKeys.Subtitle,
            Words(
                ("product", read.Name),
                ("quantity", Formatter.Quantity(Display(read.NotOnAnyVariant.ScaledUnits, own)))));
        Notify(nameof(SubtitleText));
        // Fills the headers' hints, the left text and the action flags for the fresh lines.
        Recompute();
    }

    /// <summary>
    /// Adds a header, then one empty cell per variant, straight to rows, so row order follows the
    /// order sources are made; every cell calls Recompute on change.
    /// </summary>
    private DistributeStockViewModel.Source MakeSource(
        ParentStockBreakdown read,
        Guid location,
        Guid? batch,
        long available,
        string title,
        List<DistributeLine> rows)
    {
        var header = new DistributeHeaderLine { Title = title };
        List<DistributeCellLine> cells = [];
        rows.Add(header);
        foreach (ParentStockVariant variant in read.Variants)
        {
            var cell = new DistributeCellLine(variant.Uid, variant.Name, Recompute);
            cells.Add(cell);
            rows.Add(cell);
        }

        return new Source(location, batch, available, header, cells);
    }

    /// <summary>
    /// Turns cell text into base scaled units for totals and over checks; nothing loaded,
    /// unreadable text, zero or negative amounts, and out-of-range or overflowing conversions all
    /// give 0.
    /// </summary>
    private long BaseOf(string text)
    {
        if (stock is null
            || !QuantityInput.TryParse(text.Trim(), stock.OwnUnit.DecimalPlaces, out decimal amount)
            || amount <= 0)
        {
            return 0;
        }

        try
        {
            var quantity = Quantity.FromDecimal(amount, stock.OwnUnit);
            return quantity.ToBase().ScaledUnits;
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
        {
            return 0;
        }
    }

    private long Typed(Source source) => source.Cells.Sum(each => BaseOf(each.Text));

    private long TypedTotal() => sources.Sum(Typed);

    /// <summary>
    /// Taken from the read, never from what is typed.
    /// </summary>
    private static long StillHeld(ParentStockBreakdown read) => read.NotOnAnyVariant.ScaledUnits;

    private static Quantity Display(long baseScaled, Unit own)
        => Quantity.FromScaledUnits(baseScaled / own.FactorToBase, own);

    private string Held(long baseScaled, Unit own) => Formatter.Quantity(Display(baseScaled, own));

    private void Recompute()
    {
        if (stock is null)
        {
            return;
        }

        Unit own = stock.OwnUnit;
        foreach (Source source in sources)
        {
            bool over = Typed(source) > source.Available;
            source.Header.IsOver = over;
            source.Header.Hint = over
                ? Localiser.Text(
                    DistributeStockStringKeys.Over,
                    Words(("held", Held(source.Available, own))))
                : string.Empty;
        }

        // Only movable units with a chosen variant count, and each one takes 1_000_000 scaled
        // units off the amount left.
        long units = unitLines.Count(each => each.CanMove && each.Selected.Uid != Guid.Empty);
        // Example: 5_000_000 still held, 2_000_000 typed and one unit picked leaves 5_000_000 -
        // 2_000_000 - 1_000_000 = 2_000_000.
        long left = StillHeld(stock) - TypedTotal() - (units * 1_000_000L);
        // Zero or a negative result, as when more is typed than is held overall, shows the
        // nothing-left text instead of a negative amount.
        LeftText = left <= 0
            ? Localiser.Text(DistributeStockStringKeys.NothingLeft)
            : Localiser.Text(
                DistributeStockStringKeys.Left,
                Words(("quantity", Held(left, own))));
        Notify(nameof(CanSave));
        Notify(nameof(CanAdjustRestOut));
    }

    /// <summary>
    /// Does the write itself; SaveAsync and AdjustRestOutAsync set busy around it.
    /// </summary>
    private async Task<bool> SaveCoreAsync()
    {
        if (stock is null)
        {
            return false;
        }

        List<VariantShare> shares = [];
        foreach (Source source in sources)
        {
            foreach (DistributeCellLine cell in source.Cells)
            {
                // Amounts go to the request as decimals in the product's own unit, not converted
                // to base; text that fails at the unit's decimal places is parsed again with 6 and
                // still sent if positive.
                if (QuantityInput.TryParse(cell.Text.Trim(), stock.OwnUnit.DecimalPlaces, out decimal exact)
                    && exact > 0)
                {
                    shares.Add(new VariantShare(source.Location, source.Batch, cell.VariantUid, exact));
                }
                else if (cell.Text.Trim().Length > 0
                    && QuantityInput.TryParse(cell.Text.Trim(), 6, out decimal loose)
                    && loose > 0)
                {
                    shares.Add(new VariantShare(source.Location, source.Batch, cell.VariantUid, loose));
                }
            }
        }

        // Units that cannot move, or that keep the leave choice, are not sent.
        VariantUnitMove[] moves = [.. unitLines
            .Where(each => each.CanMove && each.Selected.Uid != Guid.Empty)
            .Select(each => new VariantUnitMove(each.SerialUid, each.Selected.Uid))];
        UserActor actor = services.Actors.BeginActionAs();
        // One request carries every share and move, with the key kept since the last write that
        // moved stock.
        var request = new DistributeVariantStockRequest(parentUid, distributeKey, shares, moves, string.Empty);
        GuardedOutcome<VariantStockDistributionWrite> outcome = await Task.Run(
            () => services.Write.InvokeAsync(actor, request)).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal maps approval-needed and licence-locked to their own texts, and any
            // other verdict to the general refusal.
            Message = Localiser.Text(outcome.Verdict switch
            {
                GuardVerdict.ApprovalRequired => DistributeStockStringKeys.NeedsAdjust,
                GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
                _ => DistributeStockStringKeys.Refused
            });
            return false;
        }

        VariantStockDistributionWrite write = outcome.Result;
        if (!write.Moved)
        {
            // The held word is the amount the write reports as available, shown through Held in
            // the own unit, or empty when it reports none.
            Message = Localiser.Text(
                SentenceFor(write.Verdict),
                Words(("held", write.Available is { } have ? Held(have.ScaledUnits, stock.OwnUnit) : string.Empty)));
            return false;
        }

        // The key is renewed only here, after stock moved.
        distributeKey = Guid.NewGuid();
        Message = string.Empty;
        services.Notifier.Info(Localiser.Text(
            DistributeStockStringKeys.Saved,
            Words(("documents", string.Join(", ", write.DocumentNumbers ?? [])))));
        // The reload comes before the event; the page closes when the read failed or nothing is
        // left off-variant.
        await ReloadAsync().ConfigureAwait(true);
        StockChanged?.Invoke(this, EventArgs.Empty);
        if (stock is null || StillHeld(stock) <= 0)
        {
            Close();
        }

        return true;
    }

    /// <summary>
    /// Lot clash and lot not found share one sentence, and nothing-to-move reuses the nothing-typed
    /// text; other verdicts fall back to the general refusal.
    /// </summary>
    private static ResourceKey SentenceFor(VariantStockDistributionVerdict verdict) => verdict switch
    {
        VariantStockDistributionVerdict.MoreThanHeld => DistributeStockStringKeys.TooMuch,
        VariantStockDistributionVerdict.TargetNotADevice => DistributeStockStringKeys.UnitCannotHold,
        VariantStockDistributionVerdict.VariantNotUnderProduct => DistributeStockStringKeys.VariantGone,
        VariantStockDistributionVerdict.LotClash or
        VariantStockDistributionVerdict.LotNotFound => DistributeStockStringKeys.LotProblem,
        VariantStockDistributionVerdict.UnitNotHeld => DistributeStockStringKeys.UnitProblem,
        VariantStockDistributionVerdict.UnitCostUnknown => DistributeStockStringKeys.UnitCostUnknown,
        VariantStockDistributionVerdict.NoNumberingSeries => DistributeStockStringKeys.NoSeries,
        VariantStockDistributionVerdict.StockMoved => DistributeStockStringKeys.StockMoved,
        VariantStockDistributionVerdict.NothingToMove => DistributeStockStringKeys.NothingTyped,
        _ => DistributeStockStringKeys.Refused
    };
}
