using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Orders › Dashboard, loaded from <see cref="OrdersDashboardQuery"/> — the case that
/// decides what the actor may see and whose sales they see.
/// The figures arrive as one <see cref="OrdersDashboardResult"/>: the period's totals, the
/// previous-period comparison, the payment split, and the breakdowns behind the chart.
///
/// <para><b>The whole page is one read per request.</b> Nothing here asks again when a
/// figure is tapped — a card or a point in the chart only raises <see cref="DrillRequested"/>.
/// When the comparison was dropped, <see cref="Paint"/> draws the current period alone.</para>
/// </summary>
public sealed partial class OrdersDashboardViewModel
    : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    private readonly OrdersDashboardQuery query;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> firstDayOfWeek;
    private readonly Func<DateOnly?> earliest;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<DateTimeOffset, DateTimeOffset> toLocal;
    private readonly Currency currency;
    private readonly OrdersDashboardLookups lookups;

    private RegisterChoice register;
    private CancellationTokenSource? reading;
    private int generation;
    private bool disposed;
    private OrdersDashboardResult? last;
    private ReportRange appliedRange;
    private IReadOnlyList<DashboardMethod> lastMethods = [];
    private DashboardCoverage lastCoverage = null!;
    private bool registersRead;

    public OrdersDashboardViewModel(
        OrdersDashboardQuery query,
        ILocaliser localiser,
        IValueFormatter formatter,
        Func<UserActor?> actor,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        Func<DateOnly?> earliest,
        Func<DateTimeOffset> now,
        Func<DateTimeOffset, DateTimeOffset> toLocal,
        Currency currency,
        OrdersDashboardLookups lookups)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        ArgumentNullException.ThrowIfNull(earliest);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(toLocal);
        ArgumentNullException.ThrowIfNull(lookups);
        this.query = query;
        this.localiser = localiser;
        this.formatter = formatter;
        this.actor = actor;
        this.today = today;
        this.firstDayOfWeek = firstDayOfWeek;
        this.earliest = earliest;
        this.now = now;
        this.toLocal = toLocal;
        this.currency = currency;
        this.lookups = lookups;

        // Refresh (F5) is the page's one chord.
        PageKeys = new PageKeys(localiser, "orders-dashboard", SalesCommand.PageRefresh);
        Duration = new DurationPickerViewModel(localiser, formatter, today, firstDayOfWeek, earliest(),
            [ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.ThisWeek, ReportPreset.Last7Days, ReportPreset.ThisMonth,
             ReportPreset.Last30Days],
            ReportPreset.Today, null, null, null);
        Duration.Applied += OnDurationApplied;
        appliedRange = Duration.Selection.Range;

        // The words first: the register list's first row and the empty texts read them.
        Resolve();
        RegisterChoices = [new RegisterChoice(null, Words!["all_registers"])];
        register = RegisterChoices[0];
        Refusal = string.Empty;
        Notice = string.Empty;
        ScopeNotice = string.Empty;
        ComparisonNotice = string.Empty;
        ProvenanceText = string.Empty;
    }

    public PageKeys PageKeys { get; }

    public IReadOnlyDictionary<string, string> Words { get; private set; }

    public DurationPickerViewModel Duration { get; }

    public IReadOnlyList<RegisterChoice> RegisterChoices { get; private set; }

    /// <summary>
    /// Above two rows means 'All Registers' plus at least two real registers. With one register,
    /// choosing it would show the same figures as 'All'.
    /// </summary>
    public bool ShowRegisterPicker => RegisterChoices.Count > 2;

    public RegisterChoice Register
    {
        get => register;
        set
        {
            // Null and an unchanged choice are ignored, so re-binding the same register never
            // starts a read.
            if (value is null || Equals(register, value)) return;

            register = value;
            Notify(nameof(Register));
            Reload();
        }
    }

    /// <summary>The reference-currency mark as a reading-order affix, or empty on a
    /// mark-last profile where it hangs on the figure.</summary>
    public MoneyAffix Mark => MoneyAffix.From(formatter);

    public string SalesText { get; private set; } = null!;
    public StatTone SalesTone { get; private set; }

    public string CountText { get; private set; } = null!;
    public StatTone CountTone { get; private set; }

    /// <summary>Total sales of the period divided by its sale count, rounded half away from
    /// zero; the no-figure word when there is no sale. <see cref="AverageTone"/> is Empty
    /// when there is no average.</summary>
    public string AverageText { get; private set; } = null!;
    public string AverageAffix { get; private set; } = null!;
    public StatTone AverageTone { get; private set; }

    public string ReturnsText { get; private set; } = null!;
    public StatTone ReturnsTone { get; private set; }

    // --- the chart ------------------------------------------------------------------

    public string ChartTitle { get; private set; } = null!;

    public string LegendCurrent { get; private set; } = null!;

    /// <summary>Empty when the comparison is out of policy — the page then shows no
    /// comparison line and no comparison reading, rather than an invented one.</summary>
    public string LegendComparison { get; private set; } = null!;
    public string LegendReturns { get; private set; } = null!;
    public bool HasReturns { get; private set; }
    public IReadOnlyList<ChartPoint> ReturnSeries { get; private set; } = null!;

    public bool HasComparison { get; private set; }

    public IReadOnlyList<ChartPoint> Series { get; private set; } = null!;

    public IReadOnlyList<ChartPoint> ComparisonSeries { get; private set; } = null!;

    public double XMin { get; private set; }
    public double XMax { get; private set; }

    /// <summary>The y axis always reaches <see cref="Money.Zero"/>: an absent
    /// period contributes nothing, never less.</summary>
    public double YMax { get; private set; }

    public double YMin { get; private set; }

    public IReadOnlyList<ChartTick> XTicks { get; private set; } = null!;

    public IReadOnlyList<ChartTick> YTicks { get; private set; } = null!;

    /// <summary>One entry per plotted value, at that value's own moment — the gestures
    /// resolve the nearest one from the position the presenter handed them, so every
    /// element must carry its own instants and money.</summary>
    public IReadOnlyList<ChartSnap> Snaps { get; private set; } = null!;

    /// <summary>Whether the last day of a multi-day chart is today and so still open;
    /// always false on a single day.</summary>
    public bool EndIsOpen { get; private set; }

    public string? EndLabel { get; private set; }

    /// <summary>Whether the open end draws its guide and its moment — false on a full past
    /// day, which is a closed series and has no moment of its own.</summary>
    public bool ShowEndGuide { get; private set; }

    /// <summary>The hour-of-day now, on today only, while nothing has been sold yet.
    /// Null otherwise.</summary>
    public double? NowX { get; private set; }

    /// <summary>The guide's label beside <see cref="NowX"/>, spoken only when it is the
    /// last thing this day has, so the page does not say everything twice.</summary>
    public string? NowLabel { get; private set; }

    /// <summary>The chart's own empty wording — set only while the period has no sale,
    /// so the page stands no empty row under a picture that says the same thing.</summary>
    public string? ChartEmpty { get; private set; }

    /// <summary>The chart's spoken summary: its title and the periods it draws.</summary>
    public string ChartSummary { get; private set; } = null!;

    // --- how they paid ---------------------------------------------------------------

    public string PaymentCaption { get; private set; } = null!;

    /// <summary>One share per payment method: the shipped methods in their own order, a
    /// zero row for each that holds no money this period, then any other method the
    /// period holds, by amount and then by name.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PaymentShareRow> Payments { get; } = [];

    public bool HasPayments => Payments.Count > 0;

    public string PaymentEmpty { get; private set; } = null!;

    /// <summary>How many sales were made <em>in the shown period</em> — never a method's
    /// count; the same <see cref="OrdersDashboardRead.SaleCount"/> the count card reads.</summary>
    public string PaymentCount { get; private set; } = null!;

    /// <summary>The period's Sales figure, as the Sales card shows it.</summary>
    public string PaymentTotal { get; private set; } = null!;

    // --- provenance -------------------------------------------------------------------

    public string ProvenanceText { get; private set; } = null!;
    public ProvenanceTone ProvenanceTone { get; private set; }

    /// <summary>Visible only when the host narrowed an over–self request.</summary>
    public string ScopeNotice { get; private set; } = null!;

    /// <summary>Shown beside the figures when the out-of-policy comparison was dropped.</summary>
    public string ComparisonNotice { get; private set; } = null!;

    /// <summary>The host's non-empty refusal replaces the page body and holds no figure.</summary>
    public string Refusal { get; private set; } = null!;

    public bool IsRefused => Refusal.Length > 0;

    public string Notice { get; private set; } = null!;

    public bool IsBusy { get; private set; }

    public bool ShowLoading { get; private set; }

    public bool CanCancelRead { get; private set; }

    public bool ShowFigures => !IsRefused && last is not null;

    // --- the sentences the whole page reads from outside the viewport -----------------

    public string OpenSalesName => Text("open_sales", ("range", RangeName()));

    public string OpenAverageName => last is { Read.SaleCount: > 0 }
        ? Text("open_sales_largest", ("range", RangeName()))
        : Words["no_average"];

    public string OpenReturnsName => Text("open_returns", ("range", RangeName()));

    // --- drill ------------------------------------------------------------------------

    /// <summary>Raised when the actor asks to see the bills behind the shown period — the
    /// host sets the range, says which totals to compare and shows Sale Orders ⇒ Sales History.</summary>
    public event EventHandler<OrdersDrill>? DrillRequested;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;

        // Cancelling and disposing the previous source before linking a new one stops the earlier
        // read's work. That read's token then throws inside its own Task.Run, so its completion
        // never races this one.
        reading?.Cancel();
        reading?.Dispose();
        reading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = reading.Token;
        // Each read takes a new generation number. A completion, a failure or an indicator step
        // from an older read compares its own number against this one and stands down. Because of
        // that, only the newest read ever writes the page.
        var mine = ++generation;

        var who = actor();
        var range = Duration.Selection.Range;
        var comparison = (ReportRange?)ComparisonFor(range);
        var registerUid = register.Uid;
        var needRegisters = !registersRead;

        IsBusy = true;
        ShowLoading = false;
        CanCancelRead = false;
        NotifyState();
        // Started without awaiting, so the loading indicators run beside the read. They check the
        // generation and IsBusy themselves before changing anything.
        IndicateAsync(mine, token);

        try
        {
            if (who is null)
            {
                Refuse();
                return;
            }

            // The registers are read beside the figures, in the same pass, only while the
            // list has not been read yet.
            var loaded = await Task.Run(async () =>
            {
                var registers = needRegisters ? lookups.Registers() : null;
                // The register and range are captured before the await, so a selection changed
                // mid-read cannot mix into this request. The change starts its own read instead.
                var outcome = await query.InvokeAsync(who!,
                    new OrdersDashboardRequest(range, comparison, registerUid), token).ConfigureAwait(false);

                return outcome.Verdict is GuardVerdict.Executed && outcome.Result is not null
                    ? new Loaded(outcome, lookups.Methods?.Invoke() ?? [], lookups.Coverage(), registers)
                    : new Loaded(outcome, [], null!, registers);
            }, token).ConfigureAwait(true);

            // The read may finish after the page was disposed or a newer read began; such a result
            // is dropped unseen.
            if (disposed || mine != generation) return;

            var (outcome, methods, coverage, registers) = loaded;

            // Registers are applied even when the figures are refused, so the picker still fills
            // on a refused read.
            if (registers is not null) ApplyRegisters(registers);

            // Anything but a permitted result reads as a refusal here and holds no figure.
            if (outcome.Verdict is not GuardVerdict.Executed || outcome.Result is null)
            {
                Refuse();
                return;
            }

            Refusal = string.Empty;
            Notice = string.Empty;
            last = outcome.Result;
            lastMethods = methods;
            lastCoverage = coverage;
            appliedRange = range;
            Paint(outcome.Result, range);
        }
        catch (OperationCanceledException)
        {
            // The held figures stand under the notice; stale work stays invisible.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the newest live read may word a failure; an older read failing silently cannot
            // overwrite a newer page.
            if (mine == generation && !disposed) Notice = Words["failed"];
        }
        finally
        {
            // State resets only for the newest read. A superseded read leaves IsBusy to the read
            // that replaced it.
            if (mine == generation && !disposed)
            {
                IsBusy = false;
                ShowLoading = false;
                CanCancelRead = false;
                NotifyState();
            }
        }
    }

    /// <summary>Install the host's registers beneath the 'All Registers' row; the selection
    /// stays matched, by value, to the row with the same Uid.</summary>
    private void ApplyRegisters(IReadOnlyList<RegisterChoice> registers)
    {
        registersRead = true;

        // A refresh over an unchanged list replaces nothing.
        if (RegisterChoices.Skip(1).SequenceEqual(registers)) return;

        var merged = new[] { RegisterChoices[0] }.Concat(registers).ToArray();
        RegisterChoices = merged;
        // The selection is re-matched by Uid against the new rows. A register that vanished falls
        // back to 'All Registers'. The backing field is set directly so the Register setter does
        // not start a second read.
        register = merged.FirstOrDefault(choice => choice.Uid == register.Uid) ?? merged[0];
        Notify(nameof(RegisterChoices));
        Notify(nameof(ShowRegisterPicker));
        Notify(nameof(Register));
    }

    public void OnShown(bool firstTime)
    {
        // The first showing is left to whoever loads the page initially; only a return triggers a
        // reload here.
        if (firstTime || disposed) return;

        // An open-ended choice has no range of its own, so re-entering the
        // page re-resolves the still-held choice against the fresh clock when the day
        // turned — otherwise the page would show yesterday named Today. Custom still
        // waits for Apply: only Today and the open-ended presets slide on their own.
        var selection = Duration.Selection;

        // A preset is reselected only when it is still offered and its range, computed against
        // today, differs from the held one. An unchanged day causes no extra selection.
        if (selection.Preset != ReportPreset.Custom
            && Duration.AvailablePresets.Contains(selection.Preset)
            && ReportRange.Of(selection.Preset, today(), firstDayOfWeek()) != selection.Range)
        {
            Duration.Select(selection.Preset);
        }

        // The picker is read again on return to the page, so a renamed or added register
        // reaches the list shown here.
        registersRead = false;
        // Called without awaiting; failures are caught inside LoadAsync, so nothing escapes to the
        // caller.
        LoadAsync();
    }

    public void OnHidden()
    {
        if (!disposed) CancelRead();
    }

    /// <summary>Abandon the read in flight — Escape. The held figures, the chosen period
    /// and the word <see cref="Notice"/> all stand as they are; nothing is left saying
    /// “Still loading…”.</summary>
    public void CancelRead()
    {
        // Bumping the generation makes the abandoned read's completion, catch and finally all skip
        // their writes. The busy flags are therefore cleared here instead.
        generation++;
        reading?.Cancel();

        IsBusy = false;
        ShowLoading = false;
        CanCancelRead = false;
        NotifyState();
    }

    public void DrillSales() => Drill(OrdersDrillTarget.SalesHistory, appliedRange);

    public void DrillAverage()
    {
        if (last is { Read.SaleCount: > 0 })
        {
            // Ordered by largest total first: the order only says which end we looked at.
            Drill(OrdersDrillTarget.SalesHistory, appliedRange, largestFirst: true);
        }
    }

    public void DrillReturns() => Drill(OrdersDrillTarget.Returns, appliedRange);

    public void DrillPayment() => Drill(OrdersDrillTarget.SalesHistory, appliedRange);

    public void DrillPoint(int snapIndex)
    {
        var day = SnapDay(snapIndex);
        if (day is { } point) Drill(OrdersDrillTarget.SalesHistory, point);
    }

    public void Dispose()
    {
        disposed = true;
        // Bumping the generation after marking disposed means a read still in flight cannot paint
        // or notify afterwards.
        generation++;
        reading?.Cancel();
        reading?.Dispose();
        // Unsubscribes from the picker so an Applied event raised after disposal cannot reach
        // Reload.
        Duration.Applied -= OnDurationApplied;
    }

    // --- wording ----------------------------------------------------------------------

    protected override void Resolve()
    {
        // Resolve is the one moment a new language becomes visible at once: the words
        // rebind and the figures re-render through the new plural rules. Nothing asks again.
        Words = typeof(OrdersDashboardStringKeys)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(field => field.FieldType == typeof(ResourceKey))
            .Select(field => (ResourceKey)field.GetValue(null)!)
            .Where(key => key != OrdersDashboardStringKeys.SalesCount)
            .ToDictionary(
                key => key.ToString().Replace("orders.dashboard.", string.Empty, StringComparison.Ordinal),
                localiser.Text);

        // The selector's first row is 'All Registers', worded anew in the new language.
        if (last is not null)
        {
            RegisterChoices = new[] { new RegisterChoice(null, Words["all_registers"]) }
                .Concat(RegisterChoices.Skip(1)).ToArray();
            register = RegisterChoices.FirstOrDefault(
                choice => choice.Uid == register?.Uid) ?? RegisterChoices[0];

            Paint(last, appliedRange);
            NotifyState();
        }
    }

    // --- derivation -------------------------------------------------------------------

    /// <summary>The share of <paramref name="whole"/> that <paramref name="part"/> is, in
    /// <see cref="decimal"/>. An absent whole is <see cref="decimal.Zero"/>: no shares at
    /// all, never a 100 %.</summary>
    private static decimal Ratio(Money part, Money whole)
        => whole.IsZero ? 0m : part.ToDecimal() / whole.ToDecimal();

    private static double Plot(Money amount) => (double)amount.ToDecimal();

    // --- loading internals ------------------------------------------------------------------

    private void OnDurationApplied(object? sender, DurationSelection selection) => Reload();

    private void Reload()
    {
        if (!disposed) LoadAsync();
    }

    private void NotifyState() => Notify(string.Empty);

    private void Refuse()
    {
        // A refusal drops the held result, so ShowFigures turns false and the drill methods find
        // no figure to open.
        Refusal = Words["refused"];
        last = null;
        Payments.Clear();
    }

    private string Text(string key, params (string Name, string Value)[] values)
        => localiser.Text(
            ResourceKey.For("orders.dashboard." + key),
            values.ToDictionary(value => value.Name, value => value.Value));

    /// <summary>The previous period compared with <paramref name="range"/>, as the
    /// calendar pairs it.</summary>
    private ReportRange ComparisonFor(ReportRange range)
        => OrdersDashboardPeriods.ComparisonOf(range, today(), firstDayOfWeek());

    /// <summary>Describe a range — one day reads as the day, a period as its endpoints —
    /// through the duration the picker shows.</summary>
    private string? Describe(ReportRange range)
        => Duration is null ? null
            : range.Days == 1 ? Duration.DescribeDay(range.From) : Duration.DescribeRange(range);

    private string? DescribeComparison(ReportRange range) => Describe(ComparisonFor(range));

    /// <summary>The chosen period's name followed by its dates.</summary>
    private string RangeName() => Duration.Name + " " + Duration.Dates;

    private void Drill(OrdersDrillTarget target, ReportRange range, bool largestFirst = false)
        => DrillRequested?.Invoke(this, new OrdersDrill(target, range, largestFirst));

    /// <summary>The small delay: after 400 ms of reading the loading state shows, and two
    /// seconds into the read the cancellation escape is offered. A figure held from before
    /// stays on screen as it is.</summary>
    private async Task IndicateAsync(int mine, CancellationToken token)
    {
        try
        {
            // 400 ms plus 1600 ms puts the cancel offer two seconds into the read. Each step
            // rechecks the generation, disposal and IsBusy, since the read may have ended during
            // the delay.
            await Task.Delay(400, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;

            ShowLoading = true;
            NotifyState();

            await Task.Delay(1600, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;

            CanCancelRead = true;
            NotifyState();
        }
        catch (OperationCanceledException)
        {
            // The load finished or was abandoned — nothing left to indicate.
        }
    }

    // --- painting -----------------------------------------------------------------------

    private void Paint(OrdersDashboardResult result, ReportRange range)
    {
        var read = result.Read;
        // Every card's tone keys on SaleCount, except Returns, which keys on its own amount. A
        // period with returns and no sale still shows Returns as a value.
        var has = read.SaleCount > 0;

        ScopeNotice = result.NarrowedToOwn ? Words["narrowed"] : string.Empty;
        ComparisonNotice = result.ComparisonDropped ? Words["comparison_dropped"] : string.Empty;

        // Cards. Average is the one figure with its own rounding rule — half
        // away from zero over the whole figure. Negative Sales or Returns pass through
        // unchanged rather than being clamped.
        SalesText = formatter.AmountPlain(read.Sales);
        SalesTone = has ? StatTone.Value : StatTone.Empty;
        CountText = formatter.Count(read.SaleCount);
        CountTone = has ? StatTone.Value : StatTone.Empty;
        AverageText = has ? formatter.AmountPlain(Average(read.Sales, read.SaleCount)) : Words["no_figure"];
        AverageAffix = has ? Mark.Text : string.Empty;
        AverageTone = has ? StatTone.Value : StatTone.Empty;
        ReturnsText = formatter.AmountPlain(read.Returns);
        ReturnsTone = read.Returns.IsZero ? StatTone.Empty : StatTone.Value;

        PaintPayments(read, range);

        if (range.Days == 1) PaintDay(result, range);
        else PaintDays(result, range);

        PaintProvenance(read);
    }

    /// <summary>Sales divided by the sale count in scaled units, rounded half away from
    /// zero on either sign.</summary>
    private Money Average(Money total, int count)
    {
        // Rounds half away from zero in whole scaled units before dividing: three sales totalling
        // 10 units give (10 + 1) / 3 = 3, and −10 units give −((10 + 1) / 3) = −3. The result is
        // symmetric on either sign. Callers only reach this with a count above zero, so the
        // division never sees zero.
        long units = total.ScaledUnits, half = count / 2;
        return Money.FromScaledUnits(
            units >= 0 ? (units + half) / count : -((-units + half) / count), currency);
    }

    /// <summary>Fold and draw the share card: the shipped methods first in their own
    /// order, a zero row for each the period holds no money for, then any other method
    /// the period holds, by amount descending and then by name in the current culture.
    /// The head is the period's Sales total (<see cref="PaymentTotal"/>); each share is
    /// taken of the sum of all payments.</summary>
    private void PaintPayments(OrdersDashboardRead read, ReportRange range)
    {
        var day = range.Days == 1;
        var today = day && range.To == this.today();

        PaymentCaption = day ? Duration.Name : Duration.Name + " · " + Duration.Dates;
        PaymentEmpty = today ? Words["paid_empty_today"] : Words["paid_empty"];
        PaymentCount = localiser.Plural(
            OrdersDashboardStringKeys.SalesCount, read.SaleCount,
            new Dictionary<string, string> { ["count"] = formatter.Count(read.SaleCount) });
        PaymentTotal = formatter.AmountPlain(read.Sales);

        Payments.Clear();

        // A period that holds no payment stands no method at all; the empty note is the
        // whole card.
        if (read.Payments.Count == 0) return;

        // Shares are taken of this sum of payments, not of read.Sales, so the percentages follow
        // what was paid even where it differs from the Sales card.
        var paid = read.Payments.Aggregate(Money.Zero(currency), (sum, payment) => sum + payment.Amount);
        // Keyed by method Uid; a duplicate Uid in the payments would throw here.
        var held = read.Payments.ToDictionary(payment => payment.MethodUid);

        // Existing methods come in the shipped Payment Method order, with a zero row for
        // every one the held data does not carry.
        var ordered = new List<(Guid Uid, string Name, Money Amount)>();
        // Removing each shipped method from held leaves only the methods the shipped list lacks
        // for the remainder step below.
        foreach (var method in lastMethods)
            ordered.Add(held.Remove(method.Uid, out var payment)
                ? (method.Uid, payment.MethodName, payment.Amount)
                : (method.Uid, method.Name, Money.Zero(currency)));

        // Methods the held data names but the shipped list does not — remainder only.
        ordered.AddRange(held.Values
            .OrderByDescending(item => item.Amount)
            .ThenBy(item => item.MethodName, StringComparer.CurrentCulture)
            .Select(item => (item.MethodUid, item.MethodName, item.Amount)));

        foreach (var (uid, name, amount) in ordered)
        {
            var ratio = Ratio(amount, paid);

            // A share is a rate and says itself as one.
            var percent = formatter.Percent(decimal.Round(ratio, 2, MidpointRounding.AwayFromZero));
            var totalText = formatter.AmountPlain(amount);

            Payments.Add(new PaymentShareRow(
                uid, name, totalText, percent, (double)ratio, Text("open_method", ("method", name + ", " + totalText + ", " + percent), ("range", RangeName())), amount.IsZero));
        }
    }

    /// <summary>Tone and reading for the foot: incomplete while seeding or while any
    /// register is uncounted — one uncounted register names itself, more than one is a
    /// count — otherwise complete, with the time it stands for where it may be quoted.</summary>
    private void PaintProvenance(OrdersDashboardRead read)
    {
        var coverage = lastCoverage;
        // A coverage time in year 1 counts as absent and the clock stands in for it. It is only
        // quoted when time may be quoted and was not clock-derived.
        var asked = coverage.AsOfUtc.Year > 1 ? coverage.AsOfUtc : now();

        // The tone starts as incomplete, and only a coverage with no seeding and no uncounted
        // register reaches Complete.
        ProvenanceTone = ProvenanceTone.Incomplete;

        if (coverage.Seeding)
        {
            // Seeding outranks every state below.
            ProvenanceText = Words["provenance_seeding"];
            return;
        }

        if (coverage.Uncounted.Count == 1)
        {
            var register = coverage.Uncounted[0];
            ProvenanceText = Uncounted(register, read);
            return;
        }

        if (coverage.Uncounted.Count > 1)
        {
            ProvenanceText = Text("provenance_many", ("count", formatter.Count(coverage.Uncounted.Count)));
            return;
        }

        ProvenanceTone = ProvenanceTone.Complete;
        ProvenanceText = coverage.ClockDerived || !coverage.MayQuoteTime
            ? Words["provenance_derived"]
            : Text("provenance_ok", ("time", formatter.TimeOf(asked)));
    }

    /// <summary>The foot's words for the one uncounted register: never counted when it has
    /// no uid, no sale when none is known for it, else the moment of its last sale — the
    /// time alone when that was today.</summary>
    private string Uncounted(UncountedRegister register, OrdersDashboardRead read)
    {
        if (register.RegisterUid is not { } uid) return Text("provenance_never", ("register", register.Name));

        if (!read.LastSaleByRegister.TryGetValue(uid, out var last))
            return Text("provenance_none", ("register", register.Name));

        // The last sale is moved into local time before its date is compared with today, so a sale
        // near midnight UTC lands on the right local day.
        var moved = DateOnly.FromDateTime(toLocal(last).DateTime);
        var today = moved == this.today();

        return Text("provenance_one",
            ("register", register.Name),
            ("time", today ? formatter.TimeOf(last) : formatter.DateAndTime(last)));
    }

    private void PaintDay(OrdersDashboardResult result, ReportRange range)
    {
        var read = result.Read;
        var day = range.From;
        var today = day == this.today();

        // The day the comparison is paired with; a week earlier when the comparison was
        // dropped, so the curve still reads a previous day. The cards, the chart and the
        // legend all read the same pair.
        ReportRange? comparisonRange = result.ComparisonDropped ? null : ComparisonFor(range);
        DateTimeOffset? nowLocal = today ? toLocal(now()) : null;
        var previousDay = comparisonRange?.From ?? day.AddDays(-7);
        var curve = OrdersDashboardCurves.Hourly(
            day, read.Moments, previousDay, read.PreviousMoments, toLocal, nowLocal, currency, read.ReturnMoments);

        HasReturns = read.Returns.IsZero is false;
        LegendReturns = HasReturns ? Words["legend_returns"] : string.Empty;
        ChartTitle = Words["title_day"];
        HasComparison = comparisonRange is not null;

        // Today reads under the chosen period's name and its comparison by weekday; any
        // other day under its plain name.
        var currentName = today ? Duration.Name : Duration.DescribeDay(day);
        var comparisonName = today
            ? Text("last_weekday", ("weekday", formatter.Calendar.Days[(int)previousDay.DayOfWeek]))
            : Duration.DescribeDay(previousDay);

        LegendCurrent = currentName;
        LegendComparison = HasComparison ? comparisonName : string.Empty;

        XMin = curve.StartHour;
        XMax = curve.EndHour;
        // Negative Sales or Returns pass through unchanged; only the scale may reach
        // below zero, never the Sales, Returns or count card.
        var highest = Math.Max(
            Plot(curve.Current.Max()),
            Math.Max(HasComparison ? Plot(curve.Previous.Max()) : 0d,
                HasReturns ? Plot(curve.Returned.Max()) : 0d));
        var lowest = Math.Min(
            Plot(curve.Current.Min()),
            Math.Min(HasComparison ? Plot(curve.Previous.Min()) : 0d,
                HasReturns ? Plot(curve.Returned.Min()) : 0d));
        BuildYAxis(highest, lowest);

        XTicks = HourTicks(curve);
        // The curve's own cutoff hour, shared by the guide and the snaps.
        double? nowHour = curve.NowHour is { } cutoff ? (double)cutoff : null;

        // The cumulative curve hour by hour up to now, then one point at the current instant carrying
        // the period's total so far, so the line ends where the day stands.
        List<ChartPoint> Points(IReadOnlyList<Money> values, Money total)
        {
            var points = new List<ChartPoint>(values.Count + 1);
            for (var index = 0; index < values.Count; index++)
            {
                double x = curve.StartHour + index;
                if (nowHour is { } cut && x > cut) break;
                points.Add(new ChartPoint(x, Plot(values[index])));
            }
            if (nowHour is { } end && (points.Count == 0 || points[^1].X < end))
                points.Add(new ChartPoint(end, Plot(total)));
            return points;
        }

        var currentPoints = Points(curve.Current, read.Sales);
        ReturnSeries = HasReturns ? Points(curve.Returned, read.Returns) : [];

        // With nothing sold yet today, only the last point stands.
        Series = today && read.SaleCount == 0 && currentPoints.Count > 1 ? [currentPoints[^1]] : currentPoints;
        if (HasComparison)
        {
            var points = new List<ChartPoint>();
            points.AddRange(curve.Previous.Select((value, index) =>
                new ChartPoint(curve.StartHour + index, Plot(value))));
            ComparisonSeries = points;
        }
        else
            ComparisonSeries = [];

        EndIsOpen = false;
        ShowEndGuide = today && read.SaleCount > 0;
        EndLabel = today && read.SaleCount > 0
            ? formatter.AmountPlain(read.Sales) + "  ·  " + formatter.TimeOf(now())
            : null;

        // Before today's first sale the guide stands at the current hour on its own.
        NowX = today && read.SaleCount == 0 ? nowHour : null;
        NowLabel = today && read.SaleCount == 0 ? Text("now", ("time", formatter.TimeOf(now()))) : null;

        ChartEmpty = read.SaleCount == 0
            ? today ? Words["chart_empty_today"] : Words["chart_empty"]
            : null;

        // One snap per hour after the first. An hour past the cutoff has no current value
        // yet and says so, rather than inventing an amount.
        var snaps = new List<ChartSnap>();
        // Hour zero is the curve's starting point and has no snap. Snaps run from StartHour + 1 to
        // the last index of Current.
        for (int hour = 1; hour < curve.Current.Count; hour++)
        {
            // Without a cutoff hour every hour counts as reached, which covers every day but
            // today.
            bool reached = nowHour is not { } limit || curve.StartHour + hour <= limit;
            var before = curve.Previous.Count > hour ? curve.Previous[hour] : Money.Zero(currency);
            var when = HourLabel(day, curve.StartHour + hour);
            double? y = reached ? Plot(curve.Current[hour]) : null;
            var own = reached ? formatter.AmountPlain(curve.Current[hour]) : Words["tip_not_yet"];
            var rows = new List<ChartTipRow> { new(ChartSeriesKind.Period, currentName, own) };
            if (HasComparison)
                rows.Add(new ChartTipRow(ChartSeriesKind.Comparison, comparisonName, formatter.AmountPlain(before)));

            var bits = curve.Returned.Count > hour ? curve.Returned[hour] : Money.Zero(currency);
            var returns = HasReturns && reached ? formatter.AmountPlain(bits) : null;
            if (returns is not null)
                rows.Add(new ChartTipRow(ChartSeriesKind.Returns, Words["legend_returns"], returns));
            // A delta needs both a reached hour and a comparison. Otherwise the footer stays flat
            // with no text.
            var (delta, tone) = reached && HasComparison
                ? Delta(curve.Current[hour], before)
                : (null, ChartFooterTone.Flat);
            // Without a comparison the hour and its amount stand alone; an hour still to
            // come names the current period and gives only the comparison's figure.
            var summary = !HasComparison
                ? when + ": " + own
                : reached
                    ? Text("desc_hour",
                        ("time", when), ("current", own), ("comparison_name", comparisonName),
                        ("previous", formatter.AmountPlain(before)))
                    : Text("desc_hour_pending",
                        ("time", when), ("comparison_name", comparisonName),
                        ("previous", formatter.AmountPlain(before)), ("name", currentName));

            if (returns is not null)
                summary += ". " + Text("desc_returns", ("amount", returns));

            snaps.Add(new ChartSnap(
                curve.StartHour + hour, y, HasComparison ? Plot(before) : null,
                Text("tip_by", ("time", when)), rows, delta, tone, summary,
                returns is null ? null : Plot(bits)));
        }

        Snaps = snaps;
        ChartSummary = SummaryOf();
    }

    /// <summary>Draw the whole period as days: one current point per date, compared
    /// one-to-one with the same request's previous days the moment there are as many.</summary>
    private void PaintDays(OrdersDashboardResult result, ReportRange range)
    {
        var read = result.Read;

        // The span a one-to-one pairing works over; a dropped comparison stands no line.
        ReportRange? comparisonRange = result.ComparisonDropped ? null : ComparisonFor(range);
        var today = range.To == this.today();
        var current = OrdersDashboardCurves.ByDay(range, read.Days, currency);
        var previous = comparisonRange is { } comparison
            ? OrdersDashboardCurves.ByDay(comparison, read.PreviousDays, currency)
            : [];

        HasReturns = read.Returns.IsZero is false;
        LegendReturns = HasReturns ? Words["legend_returns"] : string.Empty;
        var returned = HasReturns
            ? OrdersDashboardCurves.ByDay(range, read.ReturnDays, currency) : [];

        ChartTitle = Words["title_days"];
        HasComparison = comparisonRange is not null;

        LegendCurrent = Duration.DescribeRange(range);
        LegendComparison = comparisonRange is { } comparisonOn
            ? Duration.DescribeRange(comparisonOn)
            : string.Empty;

        XMin = 0;
        // The x span is kept at one or more, so a one-day series in this path still has a
        // non-empty axis.
        XMax = Math.Max(current.Count - 1, 1);
        var highest = Math.Max(Plot(current.Max()),
            Math.Max(previous.Count > 0 ? Plot(previous.Max()) : 0d,
                returned.Count > 0 ? Plot(returned.Max()) : 0d));
        var lowest = Math.Min(Plot(current.Min()),
            Math.Min(previous.Count > 0 ? Plot(previous.Min()) : 0d,
                returned.Count > 0 ? Plot(returned.Min()) : 0d));
        BuildYAxis(highest, lowest);

        Series = [.. current.Select((value, index) => new ChartPoint(index, Plot(value)))];

        ReturnSeries = [.. returned.Select((value, index) => new ChartPoint(index, Plot(value)))];

        ComparisonSeries = [.. previous.Select((value, index) => new ChartPoint(index, Plot(value)))];

        // The open end is the current day when it is today; the others are closed days.
        EndIsOpen = today;
        ShowEndGuide = false;
        EndLabel = null;
        NowX = null;
        NowLabel = null;
        ChartEmpty = read.SaleCount == 0 ? Words["chart_empty"] : null;

        // Up to eight days name their weekday; longer periods label every second or fifth
        // day by date, and the last day too when it lies well past the last label.
        var every = current.Count <= 8 ? 1 : current.Count <= 16 ? 2 : 5;
        var ticks = new List<ChartTick>();
        for (int index = 0; index < current.Count; index++)
        {
            // The last day gets its own tick only when it sits more than half an interval past the
            // last regular one. For 12 days at every 2 the last index is 11, 11 % 2 = 1 and 1 >
            // 1.0 is false, so no extra tick. For 14 days at every 5 the last index is 13, 13 % 5
            // = 3 and 3 > 2.5, so day 13 is labelled.
            if (index % every == 0 || (index == current.Count - 1 && (current.Count - 1) % every > every / 2.0))
            {
                var day = range.From.AddDays(index);
                ticks.Add(new ChartTick(
                    index, current.Count <= 8 ? formatter.Calendar.ShortDays[(int)day.DayOfWeek] : Duration.DescribeDate(day)));
            }
        }

        XTicks = ticks;

        // One snap per day, paired with the comparison's day at the same offset.
        var all = new List<ChartSnap>();

        for (int index = 0; index < current.Count; index++)
        {
            var day = range.From.AddDays(index);
            // Comparison days pair by offset: the nth current day meets the nth day of the
            // comparison range.
            var maybe = comparisonRange is null ? null : (DateOnly?)comparisonRange.Value.From.AddDays(index);
            var partial = today && index == current.Count - 1;
            var name = Duration.DescribeDay(day);
            var when = partial ? Text("tip_so_far", ("name", name)) : name;
            var now_ = formatter.AmountPlain(current[index]);
            List<ChartTipRow> rows = [new(ChartSeriesKind.Period, when, now_)];
            var label = maybe.HasValue ? Duration.DescribeDay(maybe.Value) : null;
            var its = previous.Count > index ? formatter.AmountPlain(previous[index]) : null;
            if (label is not null && its is not null)
                rows.Add(new ChartTipRow(ChartSeriesKind.Comparison, label, its));

            var returns = returned.Count > index ? formatter.AmountPlain(returned[index]) : null;
            if (returns is not null)
                rows.Add(new ChartTipRow(ChartSeriesKind.Returns, Words["legend_returns"], returns));

            // Today's still-open day and a day with no counterpart show no delta, so a partial day
            // is never graded against a whole one.
            var (change, tone) = partial || previous.Count <= index
                ? (null, ChartFooterTone.Flat)
                : Delta(current[index], previous[index]);

            var text = label is not null && its is not null
                ? Text("desc_day", ("day", when), ("current", now_), ("comparison_day", label), ("previous", its))
                : when + ": " + now_;
            if (returns is not null)
                text += ". " + Text("desc_returns", ("amount", returns));

            all.Add(new ChartSnap(
                index, Plot(current[index]), previous.Count > index ? Plot(previous[index]) : null,
                null, rows, change, tone, text,
                returned.Count > index ? Plot(returned[index]) : null));
        }

        Snaps = all;

        ChartSummary = SummaryOf();
    }

    /// <summary>The chart's summary: its title and the periods it draws.</summary>
    private string SummaryOf() => HasComparison
        ? Text("chart_summary", ("title", ChartTitle), ("name", LegendCurrent),
            ("comparison_name", LegendComparison))
        : Text("chart_summary_alone", ("title", ChartTitle), ("name", LegendCurrent));

    /// <summary>The change the current value makes against the comparison — the
    /// polarity grading the footer, `null` with no previous value. A change
    /// under one percent reads as flat, not as −0 %; every other change is signed on its
    /// own side and never clamped, and the percent reads its magnitude.</summary>
    private (string? Text, ChartFooterTone Tone) Delta(Money current, Money previous)
    {
        if (previous.IsZero) return (null, ChartFooterTone.Flat);

        // The ratio minus one gives the relative change. Current 1,250 against previous 1,000
        // gives 0.25, read as a 25 % rise; 995 against 1,000 gives −0.005, which reads as the
        // same.
        var relative = current.ToDecimal() / previous.ToDecimal() - 1m;
        if (Math.Abs(relative) < 0.01m) return (Words["tip_same"], ChartFooterTone.Flat);

        var percent = formatter.Percent(
            decimal.Round(Math.Abs(relative), 3, MidpointRounding.AwayFromZero));

        return relative > 0m
            ? (Text("tip_more", ("percent", percent)), ChartFooterTone.Up)
            : (Text("tip_less", ("percent", percent)), ChartFooterTone.Down);
    }

    private void BuildYAxis(double highest, double lowest)
    {
        var (interval, top) = ChartScale.Nice(highest);

        // A clean, exactly representable bottom for the interval and the guide placement,
        // negative only when the selected data carries it.
        var (interval2, upper, bottom) = ChartScale.Range(highest, lowest);

        // With no negative bottom the axis is the zero-based nice scale of the highest value.
        // Otherwise the two-sided range and its own interval are used.
        if (bottom == 0d)
        {
            YMax = top;
            YMin = 0d;
            YTicks = [.. ChartScale.Ticks(interval, top).Select(value => new ChartTick(value, AxisLabel(value, top)))];
        }
        else
        {
            YMax = upper;
            YMin = bottom;
            // Labels are chosen from the larger magnitude, so both sides of zero read in the same
            // unit.
            var scale = Math.Max(upper, -bottom);
            YTicks = [.. ChartScale.Ticks(interval2, bottom, upper).Select(value => new ChartTick(value, AxisLabel(value, scale)))];
        }
    }

    /// <summary>The axis readout: on a scale reaching 100,000 every tick reads in lakhs,
    /// otherwise ticks of 1,000 or more read in thousands and the rest as plain whole
    /// numbers.</summary>
    private string AxisLabel(double value, double top)
    {
        if (value == 0d) return formatter.Number(0m, 0);

        var decimalValue = (decimal)value;

        // Once the scale reaches 100,000, every tick reads in lakhs with two decimals, small ones
        // included: 25,000 reads 0.25.
        if (top >= 100000d)
            return Text(
                "axis_lakh",
                ("value", formatter.Number(decimalValue / 100000m, 2)));

        if (Math.Abs(value) >= 1000d)
            return Text(
                "axis_thousand",
                ("value", formatter.Number(decimalValue / 1000m, 1)));

        // Plain whole numbers: values under 1,000 on a scale below 100,000.
        return formatter.Number(decimalValue, 0);
    }

    /// <summary>The local hours of <paramref name="curve"/>, every second hour from its
    /// first to its last with the closing hour always present, each read as the locale's
    /// clock reads it.</summary>
    private List<ChartTick> HourTicks(HourlyCurve curve)
    {
        var ticks = new List<ChartTick>();
        var day = appliedRange.From;

        for (int hour = curve.StartHour; hour <= curve.EndHour; hour += 2)
            ticks.Add(new ChartTick(hour, HourLabel(day, hour)));

        // Stepping by two can miss an odd closing hour. For hours 6 to 21, ticks fall at 6, 8 …
        // 20, and 21 is added.
        if (ticks.Count > 0 && ticks[^1].Position < curve.EndHour)
            ticks.Add(new ChartTick(curve.EndHour, HourLabel(day, curve.EndHour)));

        return ticks;
    }

    /// <summary>The hour of a marker on <paramref name="day"/> as the locale's own clock
    /// reads it, meridiem included.</summary>
    private string HourLabel(DateOnly day, int hour)
    {
        // The hour is built at a zero offset from the day's date and wraps past midnight with %
        // 24, so the formatter gets the wall-clock hour unconverted.
        var local = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue).AddHours(hour % 24), TimeSpan.Zero);
        var time = formatter.LocalTime(local);

        // On a 12-hour clock a whole hour drops its zero minutes.
        return formatter.Profile.TwelveHourClock
            ? Regex.Replace(time, "[:.]00(?=\\D|$)", string.Empty,
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            : time;
    }

    /// <summary>The period a tap on chart point <paramref name="snapIndex"/> inspects, or
    /// null when the page holds no such point. A point of a multi-day chart is its own
    /// day; a point of a single day is that day.</summary>
    private ReportRange? SnapDay(int snapIndex)
    {
        if (last is null || snapIndex < 0) return null;

        // A day of the period: index is its offset from the period's own first day.
        if (appliedRange.Days != 1)
            return snapIndex < appliedRange.Days
                ? new ReportRange(appliedRange.From.AddDays(snapIndex), appliedRange.From.AddDays(snapIndex))
                : null;

        // A point of the day itself drills into that same day.
        return appliedRange;
    }

    private sealed record Loaded(
        GuardedOutcome<OrdersDashboardResult> Outcome,
        IReadOnlyList<DashboardMethod> Methods,
        DashboardCoverage Coverage,
        IReadOnlyList<RegisterChoice>? Registers);
}
