using Avalonia.Media;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Views;
using System.Collections.ObjectModel;
using TalroVia.Application.Printing;
using StoreCreditVouchersStringKeys = TalroVia.Presentation.Localisation.StoreCreditVouchersStringKeys;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The screen behind the Vouchers sidebar row: the book of store credit
/// vouchers the shop has issued.
/// </summary>
/// <remarks>
/// <para>
/// Vouchers are read, detailed and printed, and the headline changes (edit
/// its validity, give up its unspent value) go through the guarded verbs.
/// </para>
/// </remarks>
[EditionFeature(Feature.StoreCreditVouchers)]
public sealed partial class StoreCreditVouchersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    /// <summary>
    /// Rows per page.
    /// </summary>
    public const int PageSize = 12;

    /// <summary>
    /// An active voucher that ends within this many days is called ending soon —
    /// the tile and the row pill. Advisory only: it never touches the voucher.
    /// </summary>
    public const int EndsSoonDays = 7;

    private readonly StoreCreditVouchersServices services;

    /// <summary>
    /// The money spent against vouchers in the current month, as the book
    /// reports it; zero when it reports none.
    /// </summary>
    private Money usedThisMonth;

    /// <summary>
    /// The filter built from <see cref="selectedChip"/>; this is what the list
    /// narrows by.
    /// </summary>
    private VoucherFilter filter = VoucherFilter.Active;

    /// <summary>True while the chips are being rebuilt, so the selection set
    /// inside <see cref="ReconcileChips"/> does not re-narrow the list.</summary>
    private bool reconcilingChips;
    private ChipOption? selectedChip;
    private Guid? scanHit;
    private int pageIndex;
    private int generation;
    private bool disposed;
    private bool hasLoaded;
    private IDisposable? leaveRegistration;

    /// <summary>The voucher detail currently on screen; null over the
    /// list.</summary>
    private StoreCreditVoucherDetail? current;

    /// <summary>The Detail / Edit / Revoke slot — one per page; the leave
    /// question is stacked on top of an Edit.</summary>
    private Surface surface = Surface.None;

    /// <summary>The vouchers of the last read; labels, pagination, counts and
    /// totals are all derived from it.</summary>
    private IReadOnlyList<StoreCreditVoucher> all = Array.Empty<StoreCreditVoucher>();

    /// <summary>Holders by uid, for the names and phones on the rows and the
    /// detail.</summary>
    private readonly Dictionary<Guid, VoucherHolder> holders = new();

    /// <summary>Staff display names by uid, for the detail and its
    /// history.</summary>
    private readonly Dictionary<Guid, string> names = new();

    private string searchText = string.Empty;

    /// <summary>The text the list is currently searched/scanned by, committed by
    /// <see cref="SearchAsync"/>; the box may hold text that has not been
    /// searched yet.</summary>
    private string searched = string.Empty;

    /// <summary>Set when the last search was a scan that did not pick out one of
    /// this shop's vouchers — the problem worth saying, or empty when nothing
    /// was scanned or a recognised voucher was picked out.</summary>
    private string scanProblem = string.Empty;

    /// <summary>
    /// The sentence saying what was done — set straight after a change, empty
    /// once a new search starts.
    /// </summary>
    private string notice = string.Empty;
    private string refusal = string.Empty;

    /// <summary>The sentence over a page whose book could not be read (a vouchers
    /// read failed — not "the book is empty"), on top of the stale list; empty on
    /// success.</summary>
    private string failure = string.Empty;

    /// <summary>The vouchers shown: <see cref="all"/> narrowed by
    /// <see cref="filter"/> and <see cref="searched"/>, or the scanned voucher
    /// alone.</summary>
    private IReadOnlyList<StoreCreditVoucher> visible = Array.Empty<StoreCreditVoucher>();

    private string docNotice = string.Empty;

    private object? openedHolderKey;
    private DateOnly? openedEnds;
    private string openedNote = string.Empty;

    public StoreCreditVouchersPageViewModel(StoreCreditVouchersServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        usedThisMonth = Money.Zero(services.Currency);
        Affix = MoneyAffix.From(services.Formatter);
        DateRule = InputRules.Date(services.Formatter.Profile, null, null);
        PageKeys = new PageKeys(services.Localiser, null, new[] { SalesCommand.PageFind, SalesCommand.PageSave });
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, BackToDetail);
        // The dialog flags and accessible name depend on the leave question, so any change to it
        // is forwarded.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyLeaveQuestion();
        // Resolve runs once here, before any load, so the chips, labels and empty-state text exist
        // from the first frame.
        Resolve();
    }

    /// <summary>
    /// The chips — one per status narrow — each already worded with its count
    /// (<em>"Active · 12"</em>). Bound to the chip control in the view.
    /// </summary>
    public ObservableCollection<ChipOption> Chips { get; } = new ObservableCollection<ChipOption>();

    /// <summary>The rows of the page shown.</summary>
    public BatchCollection<VoucherRowViewModel> Rows { get; } = new();

    /// <summary>The table's caption, counting the vouchers found.</summary>
    public string Caption { get; private set; } = string.Empty;

    /// <summary>What the table says when the page has no rows.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>The note under the table.</summary>
    public string FootNote { get; private set; } = string.Empty;

    /// <summary>
    /// The page's fixed labels, keyed by name and worded in
    /// <see cref="Resolve"/>.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The close key (Esc) the Keyboard cheat strip shows with a
    /// detail or an edit open.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>Localised label of the find Ctrl+F opens.</summary>
    public string FindKey { get; private set; } = string.Empty;

    /// <summary>Localised label of the save command Ctrl+S runs.</summary>
    public string SaveKey { get; private set; } = string.Empty;

    /// <summary>
    /// The four tiles reading the current month, worded and valued; empty before
    /// the first load and over a refusal, so the tile band collapses rather than
    /// framing zeros.
    /// </summary>
    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; }
        = Array.Empty<SummaryTileItem>();

    /// <summary>The column headings of the voucher table, worded here and sent
    /// to the row cells.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>Whether the tile band has anything to frame.</summary>
    public bool HasTiles => Tiles.Count > 0;

    /// <summary>The chip whose filter the list is shown through; setting it
    /// narrows from page one and clears the scan. <c>null</c> while the chips
    /// are not yet built.</summary>
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // A null value, a write made while the chips are being rebuilt, or a re-selection of
            // the current chip changes nothing. Without the reconcilingChips guard,
            // ReconcileChips' own selection would reset the page and the scan on every refresh.
            if (value is null || reconcilingChips || Equals(value, selectedChip))
            {
                return;
            }
            selectedChip = value;
            filter = FilterOf(value.Key);
            // A new narrow starts from page one and drops any scan hit, since the hit would
            // otherwise override the chip just chosen.
            pageIndex = 0;
            scanHit = null;
            scanProblem = string.Empty;
            Refresh();
        }
    }

    /// <summary>
    /// The text in the search box: a voucher number, a holder's name or phone,
    /// or a scanned code; committed by <see cref="SearchAsync"/>.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set => searchText = value ?? string.Empty;
    }

    /// <summary>
    /// The page shown, zero-based; numbered in the view and clamped when the
    /// filter shrinks the list.
    /// </summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // A requested page is clamped into 0 … PageCount − 1, so a pager can never step past
            // either end. An unchanged value skips the rebuild.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (pageIndex == clamped)
            {
                return;
            }
            pageIndex = clamped;
            RebuildRows();
            Notify(nameof(PageIndex));
            Notify(nameof(Rows));
        }
    }

    /// <summary>Total vouchers after the chip narrow and the search — the
    /// <c>n of N found</c> count reads this.</summary>
    public int TotalRows => visible.Count;

    /// <summary>Pages over <see cref="visible"/>; never below one, so the footer
    /// keeps its shape over an empty list.</summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    /// <summary>
    /// The one sentence saying what was done — empty when there is nothing to
    /// say; the view collapses the strip around it.
    /// </summary>
    public string Notice
    {
        get => notice;
    }

    /// <summary>Whether a notice is showing, for binding visibility.</summary>
    public bool HasNotice => notice.Length > 0;

    /// <summary>
    /// Why the last scan picked out none of this shop's vouchers — "not one of
    /// this shop's vouchers", "not a voucher" — or empty when there is nothing
    /// to say. Collapses when empty.
    /// </summary>
    public string ScanProblem => scanProblem;

    /// <summary>Whether there is a scan problem to say, for binding
    /// visibility.</summary>
    public bool HasScanProblem => scanProblem.Length > 0;

    /// <summary>
    /// Says <paramref name="sentence"/> in the strip above the list and, the same
    /// words, as a notifier toast. Empty clears the strip and says nothing.
    /// </summary>
    private void Say(string sentence)
    {
        notice = sentence;
        if (sentence.Length > 0)
        {
            services.Notifier?.Info(sentence);
        }
    }

    /// <summary>
    /// Why the book could not be shown — a refused or locked read — or empty
    /// when nothing was refused.
    /// </summary>
    public string Refusal => refusal;

    /// <summary>Whether a refusal is on screen, for binding visibility.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>
    /// The sentence over a page whose book could not be read at all (rather than
    /// a refusal) — empty on success. It renders on top of the still-populated
    /// list.
    /// </summary>
    public string Failure => failure;

    /// <summary>Whether a read failure is on screen, for binding
    /// visibility.</summary>
    public bool HasFailure => failure.Length > 0;

    /// <summary>Whether the page has something to say — a failure or a
    /// refusal.</summary>
    public bool HasMessages => HasFailure || IsRefused;

    /// <summary>
    /// Whether the shop has no vouchers at all, so the table is parked for a
    /// proper empty state.
    /// </summary>
    public bool IsEmptyShop => hasLoaded && all.Count == 0 && !IsRefused && !HasFailure;

    /// <summary>The table only over a shop that has vouchers and could be read —
    /// an empty shop and a refusal each own the screen.</summary>
    public bool ShowsList => !IsEmptyShop && !IsRefused;

    /// <summary>Whether the signed-in user may change vouchers.</summary>
    public bool CanManage => services.Permissions.Has(Permissions.StoreCreditManage);

    /// <inheritdoc />
    public void OnShown(bool firstTime)
    {
        // Registration happens once per showing: a second OnShown while already registered adds
        // nothing, and a disposed page never registers.
        if (!disposed && services.DraftLeave is { } register && leaveRegistration is null)
        {
            leaveRegistration = register.Register(this);
        }
        // Only a return to the page rereads the book; the first showing leaves the initial load to
        // whoever shows it.
        if (!firstTime && !disposed)
        {
            // The book moves on a sale, an edit, a revocation — read it again.
            _ = LoadAsync();
        }
    }

    /// <inheritdoc />
    public void OnHidden()
    {
        // A hidden page answers no leave question; a draft here survives the
        // hide, so a return resumes it.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>
    /// Requests the find take the keyboard (the screen binds its event and
    /// focuses the box).
    /// </summary>
    public event EventHandler? FindFocusRequested;

    /// <summary>The page's keys — hold Ctrl to reveal the row.
    /// Scan (<see cref="SalesCommand.PageFind"/>) focuses the one box that
    /// also finds and scans; save (<see cref="SalesCommand.PageSave"/>)
    /// confirms the open surface.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>
    /// The shop's value formatter, for the money and count widgets.
    /// </summary>
    public IValueFormatter Formatter => services.Formatter;


    /// <summary>The money sign for this shop, resolved once — bound by the
    /// tiles, the table, and the detail.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The input rule for the edit form's date field.</summary>
    public IInputRule DateRule { get; }

    /// <inheritdoc />
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    private void NotifyLeaveQuestion()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsEditShown));
        Notify(nameof(DialogAccessibleName));
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        var localiser = services.Localiser;
        var format = services.Formatter;
        Words = StoreCreditVouchersStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, format);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        var now = services.Now();
        ReconcileChips();
        // A scan that matched one of this shop's vouchers is the list, whatever
        // the chip.
        visible = scanHit is Guid hit
            ? all.Where(voucher => voucher.IssueUid == hit).ToList()
            : all.Where(voucher => Matches(voucher) && Narrows(voucher)).ToList();
        // The narrowing may have shrunk the list, so the page index is clamped before rows are
        // cut. For example, page 3 of 25 rows becomes page 2 when only 20 remain.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
        // Tiles stay empty before the first load and over a refusal, so the band collapses instead
        // of showing zeros that were never read.
        Tiles = !hasLoaded || IsRefused
            ? Array.Empty<SummaryTileItem>()
            : TilesOf(now);
        RebuildRows();
        // The caption counts the vouchers found, the same count the footer's
        // "n of N found" reads.
        Caption = localiser.Plural(StoreCreditVouchersStringKeys.TableCaption, TotalRows,
            new Dictionary<string, string> { ["count"] = format.Count(TotalRows) });
        // No empty text is given while rows exist or a refusal owns the screen. Otherwise the
        // sentence names the searched term, or falls back to the filtered wording.
        EmptyText = Rows.Count > 0 || IsRefused ? string.Empty
            : searched.Length > 0
                ? localiser.Text(StoreCreditVouchersStringKeys.EmptySearch, new Dictionary<string, string> { ["term"] = searched })
                : localiser.Text(StoreCreditVouchersStringKeys.EmptyFiltered);
        var stillHeld = all.Where(voucher => voucher.Status == StoreCreditVoucherStatus.Ended);
        Money total = SumLeft(stillHeld);
        // The note under the table names what ended vouchers still hold.
        FootNote = total.ScaledUnits > 0
            ? localiser.Text(StoreCreditVouchersStringKeys.EndedNote, new Dictionary<string, string> { ["amount"] = format.Amount(total) })
            : localiser.Text(StoreCreditVouchersStringKeys.PlainNote);
        ResolveSurfaces();
    }

    /// <summary>
    /// Rebuilds the chips, wording each count (<em>"Active · 12"</em>), and
    /// selects the chip of the current filter. Behind
    /// <see cref="reconcilingChips"/>, the selection write does not reach the
    /// filter.
    /// </summary>
    private void ReconcileChips()
    {
        reconcilingChips = true;
        try
        {
            var localiser = services.Localiser;
            var format = services.Formatter;
            Chips.Clear();
            Chips.Add(new ChipOption(KeyOf(VoucherFilter.Active),
                localiser.Text(StoreCreditVouchersStringKeys.ChipActive),
                format.Count(CountWithStatus(StoreCreditVoucherStatus.Active))));
            Chips.Add(new ChipOption(KeyOf(VoucherFilter.UsedUp),
                localiser.Text(StoreCreditVouchersStringKeys.ChipUsedUp),
                format.Count(CountWithStatus(StoreCreditVoucherStatus.UsedUp))));
            Chips.Add(new ChipOption(KeyOf(VoucherFilter.Ended),
                localiser.Text(StoreCreditVouchersStringKeys.ChipEnded),
                format.Count(CountWithStatus(StoreCreditVoucherStatus.Ended)), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(VoucherFilter.Revoked),
                localiser.Text(StoreCreditVouchersStringKeys.ChipRevoked),
                format.Count(CountWithStatus(StoreCreditVoucherStatus.Revoked))));
            Chips.Add(new ChipOption(KeyOf(VoucherFilter.All),
                localiser.Text(StoreCreditVouchersStringKeys.ChipAll),
                format.Count(all.Count)));
            // First cannot throw here: one chip is added for each of the five VoucherFilter
            // values, so the current filter always has a chip. Adding a filter value without a
            // chip would break this.
            selectedChip = Chips.First(chip => FilterOf(chip.Key) == filter);
        }
        finally
        {
            reconcilingChips = false;
        }
        // The notification is raised after the guard is lifted, so a binding that writes the
        // selection back reaches the setter normally and returns on Equals.
        Notify(nameof(SelectedChip));
    }

    /// <summary>
    /// Whether the chip's narrow lets <paramref name="voucher"/> through — one
    /// status each, and all of them for <c>All</c>.
    /// </summary>
    private bool Narrows(StoreCreditVoucher voucher) => filter switch
    {
        VoucherFilter.Active => voucher.Status == StoreCreditVoucherStatus.Active,
        VoucherFilter.UsedUp => voucher.Status == StoreCreditVoucherStatus.UsedUp,
        VoucherFilter.Ended => voucher.Status == StoreCreditVoucherStatus.Ended,
        VoucherFilter.Revoked => voucher.Status == StoreCreditVoucherStatus.Revoked,
        _ => true,
    };

    /// <summary>
    /// How many loaded vouchers have <paramref name="status"/>.
    /// </summary>
    private int CountWithStatus(StoreCreditVoucherStatus status)
        => all.Count(voucher => voucher.Status == status);

    /// <summary>
    /// Whether the search term narrows to this voucher: its number, its holder's
    /// name, or the holder's phone by digits. With a scan problem the box held a
    /// code that was not one of this shop's vouchers, so no voucher matches.
    /// </summary>
    private bool Matches(StoreCreditVoucher voucher)
    {
        // A scan problem means the box held a code, not a search term. Narrowing by it as text
        // would match unrelated vouchers, so nothing matches.
        if (scanProblem.Length > 0)
        {
            return false;
        }
        if (searched.Length == 0)
        {
            return true;
        }
        // Voucher numbers compare ordinally, ignoring case. Holder names use the current culture
        // so that localised names fold as the user expects.
        if (voucher.Number.Contains(searched, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var holder = HolderOf(voucher.HolderUid);
        if (holder.Name.Contains(searched, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }
        // Phones are compared digits to digits, so "012-345 6789" and "0123456789" find the same
        // holder.
        string digits = Digits(holder.Phone);
        string wanted = Digits(searched);
        return digits.Length > 0 && wanted.Length > 0 && digits.Contains(wanted, StringComparison.Ordinal);
    }

    /// <summary>The digits in <paramref name="text"/> and nothing else — a phone
    /// is stored in whatever shape it was typed in.</summary>
    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());

    /// <summary>The person a voucher is held by; an unattached or unknown holder
    /// is the unnamed holder — never an invented person.</summary>
    private VoucherHolder HolderOf(Guid uid)
        => uid != Guid.Empty && holders.TryGetValue(uid, out var holder)
            ? holder
            : new VoucherHolder(Guid.Empty, string.Empty, string.Empty);

    /// <summary>The unspent value of <paramref name="vouchers"/>.</summary>
    private Money SumLeft(IEnumerable<StoreCreditVoucher> vouchers)
    {
        Money total = Money.Zero(services.Currency);
        foreach (StoreCreditVoucher voucher in vouchers)
        {
            total += voucher.Left;
        }
        return total;
    }

    private IReadOnlyList<SummaryTileItem> TilesOf(DateTimeOffset now)
    {
        var localiser = services.Localiser;
        var format = services.Formatter;
        var today = services.Today();

        var active = all.Where(voucher => voucher.Status == StoreCreditVoucherStatus.Active).ToArray();
        // Only Active vouchers count as ending soon, and an expiry already passed still satisfies
        // the <= test. A voucher with no expiry is never ending soon.
        var endingSoon = active.Where(voucher => voucher.ExpiresAtUtc is { } ends && ends <= now.AddDays(EndsSoonDays)).ToArray();
        // The vouchers issued in the current month.
        var newThisMonth = all.Where(voucher => voucher.IssuedOn.Year == today.Year && voucher.IssuedOn.Month == today.Month)
            .ToArray();
        Money issuedThisMonth = Money.Zero(services.Currency);
        foreach (StoreCreditVoucher voucher in newThisMonth)
        {
            issuedThisMonth += voucher.Issued;
        }

        return new[]
        {
            new SummaryTileItem("holding", localiser.Text(StoreCreditVouchersStringKeys.TileHoldingLabel),
                format.AmountPlain(SumLeft(active)),
                localiser.Plural(StoreCreditVouchersStringKeys.TileHoldingLine, active.Length,
                    new Dictionary<string, string> { ["count"] = format.Count(active.Length) }),
                StatTone.Neutral, Affix.Text, Affix.Before),
            new SummaryTileItem("issued", localiser.Text(StoreCreditVouchersStringKeys.TileIssuedLabel),
                format.AmountPlain(issuedThisMonth),
                localiser.Plural(StoreCreditVouchersStringKeys.TileIssuedLine, newThisMonth.Length,
                    new Dictionary<string, string> { ["count"] = format.Count(newThisMonth.Length) }),
                StatTone.Neutral, Affix.Text, Affix.Before),
            new SummaryTileItem("used", localiser.Text(StoreCreditVouchersStringKeys.TileUsedLabel),
                format.AmountPlain(usedThisMonth),
                localiser.Text(StoreCreditVouchersStringKeys.TileUsedLine),
                StatTone.Neutral, Affix.Text, Affix.Before),
            new SummaryTileItem("soon", localiser.Text(StoreCreditVouchersStringKeys.TileSoonLabel),
                format.AmountPlain(SumLeft(endingSoon)),
                endingSoon.Length == 0 ? localiser.Text(StoreCreditVouchersStringKeys.TileSoonNone)
                : localiser.Plural(StoreCreditVouchersStringKeys.TileSoonLine, endingSoon.Length,
                    new Dictionary<string, string> { ["count"] = format.Count(endingSoon.Length) }),
                endingSoon.Length == 0 ? StatTone.Neutral : StatTone.Warn,
                Affix.Text, Affix.Before),
        };
    }

    private void RebuildRows()
    {
        // Pages are cut from visible by index. For example, page index 2 shows rows 24 to 35, and
        // the last page may hold fewer than 12.
        Rows.ReplaceAll(visible.Skip(pageIndex * PageSize).Take(PageSize).Select(RowOf));
    }

    /// <summary>Words one voucher for the table's cells. Numbers stay the raw
    /// string; only the words and the money go through the shop's
    /// formatter.</summary>
    private VoucherRowViewModel RowOf(StoreCreditVoucher voucher)
    {
        var localiser = services.Localiser;
        var format = services.Formatter;
        var holder = HolderOf(voucher.HolderUid);
        // A holder with no row (erased, or unattached) keeps the voucher
        // readable — the cell says "no name" rather than the raw uid.
        (string pill, StatusTone tone) = StatusOf(voucher);
        return new VoucherRowViewModel(voucher.IssueUid, voucher.Number,
            format.DateAndTime(voucher.IssuedAtUtc),
            holder.IsNamed ? holder.Name : localiser.Text(StoreCreditVouchersStringKeys.NoName),
            holder.IsNamed ? holder.Phone : localiser.Text(StoreCreditVouchersStringKeys.NoNameLine), holder.IsNamed,
            format.AmountPlain(voucher.Issued),
            voucher.Redeemed.ScaledUnits > 0 ? format.AmountPlain(voucher.Redeemed) : "—",
            format.AmountPlain(voucher.Left), voucher.Left.ScaledUnits > 0,
            EndsText(voucher.ExpiresAtUtc), pill, tone);
    }

    private string EndsText(DateTimeOffset? ends)
        => ends is { } at ? services.Formatter.BusinessDate(services.LastDayOf(at))
            : services.Localiser.Text(StoreCreditVouchersStringKeys.Never);

    /// <summary>
    /// The pill (worded) and its tone for a voucher's state: over-spent, used
    /// up, ended, revoked, then ending soon, then not used or part used.
    /// </summary>
    private (string Text, StatusTone Tone) StatusOf(StoreCreditVoucher voucher)
    {
        var localiser = services.Localiser;
        switch (voucher.Status)
        {
            // An over-spent voucher is tested before plain used up, so the overspend amount wins
            // the pill. The order of these cases matters.
            case StoreCreditVoucherStatus.UsedUp when voucher.OverRedeemed is { } extra:
                return (localiser.Text(StoreCreditVouchersStringKeys.PillOverSpent,
                    new Dictionary<string, string> { ["amount"] = services.Formatter.AmountPlain(extra) }), StatusTone.Danger);
            case StoreCreditVoucherStatus.UsedUp:
                return (localiser.Text(StoreCreditVouchersStringKeys.PillUsedUp), StatusTone.Neutral);
            case StoreCreditVoucherStatus.Ended:
                return (localiser.Text(StoreCreditVouchersStringKeys.PillEnded), StatusTone.Danger);
            case StoreCreditVoucherStatus.Revoked:
                return (localiser.Text(StoreCreditVouchersStringKeys.PillRevoked), StatusTone.Danger);
        }
        // This is reached only for statuses not handled above. Such a voucher shows ending soon
        // before its used or not-used state.
        if (voucher.ExpiresAtUtc is { } ends && ends <= services.Now().AddDays(EndsSoonDays))
        {
            // Days are rounded up and never below one. For example, 30 hours left gives
            // ceiling(1.25) = 2, and an expiry already passed reads as 1 rather than zero or a
            // negative count.
            int days = Math.Max(1, (int)Math.Ceiling((ends - services.Now()).TotalDays));
            return (localiser.Text(StoreCreditVouchersStringKeys.PillEndsSoon,
                new Dictionary<string, string> { ["days"] = services.Formatter.Count(days) }), StatusTone.Warn);
        }
        // A redeemed amount of zero or less reads as not used; any positive amount reads as part
        // used.
        if (voucher.Redeemed.ScaledUnits <= 0)
        {
            return (localiser.Text(StoreCreditVouchersStringKeys.PillNotUsed), StatusTone.Positive);
        }
        return (localiser.Text(StoreCreditVouchersStringKeys.PillPartUsed), StatusTone.Positive);
    }

    /// <summary>Chip option key: the filter's own name — stable across cultures
    /// and untouched by relabelling.</summary>
    private static string KeyOf(VoucherFilter value) => value.ToString();

    /// <summary>Parses an option key back to its filter (falls to
    /// <see cref="VoucherFilter.Active"/> on an unknown key).</summary>
    private static VoucherFilter FilterOf(string key)
        => Enum.TryParse<VoucherFilter>(key, out var value) ? value : VoucherFilter.Active;

    #region Surfaces (detail, edit, revoke)

    /// <summary>True when the detail card is the open surface.</summary>
    public bool IsDetailOpen => surface == Surface.Detail;

    /// <summary>True when the edit form is the open surface.</summary>
    public bool IsEditOpen => surface == Surface.Edit;

    /// <summary>True when the revoke confirmation is the open surface.</summary>
    public bool IsRevokeOpen => surface == Surface.Revoke;

    /// <summary>Whether any surface or the leave question sits over the
    /// list.</summary>
    public bool IsAnyDialogOpen => surface != Surface.None || LeaveQuestion.IsOpen;

    /// <inheritdoc />
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.MoneyStoreCredits;

    /// <summary>Whether the edit form is open with the leave question
    /// down — the Keyboard cheat strip's confirm target.</summary>
    public bool IsEditShown => IsEditOpen && !LeaveQuestion.IsOpen;

    /// <summary>The detail stays docked at the end; edit and revoke keep the
    /// centred sheet.</summary>
    public ModalDialogPlacement DialogPlacement => IsDetailOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>Dialog width per surface: the wider reading panel for
    /// detail.</summary>
    public double DialogWidth => IsDetailOpen ? 600 : 560;

    /// <inheritdoc />
    public string DialogAccessibleName
    {
        get
        {
            if (LeaveQuestion.IsOpen)
            {
                return LeaveQuestion.Dialog.Title;
            }
            if (IsEditOpen)
            {
                return EditTitle;
            }
            return IsRevokeOpen ? RevokeTitle : DetailTitle;
        }
    }

    /// <inheritdoc />
    public bool IsDirty
    {
        get
        {
            // While a write is in flight the edit is never dirty, so the leave question cannot
            // open over a save in progress.
            if (!IsEditOpen || busy)
            {
                return false;
            }
            // Any typed reason counts as a change even when no field moved. Abandoning the form
            // would lose it, so the leave question is asked.
            bool changed = editReason.Length > 0
                || !string.Equals(editNote, openedNote, StringComparison.Ordinal)
                || editEnds != openedEnds
                || !Equals(editHolder?.Key, openedHolderKey);
            return changed;
        }
    }

    #endregion

    /// <summary>Dims the whole surface while a write is in flight — one click,
    /// one write.</summary>
    public bool IsBusy => busy;

    #region Detail

    /// <summary>The detail card's header line: the voucher number.</summary>
    public string DetailTitle { get; private set; } = string.Empty;

    /// <summary>The detail card's second line, naming the holder.</summary>
    public string DetailSubtitle { get; private set; } = string.Empty;

    /// <summary>The detail card's state; its tone is
    /// <see cref="DetailStatusTone"/>.</summary>
    public string DetailStatus { get; private set; } = string.Empty;

    /// <summary>The tone of <see cref="DetailStatus"/>.</summary>
    public StatusTone DetailStatusTone { get; private set; }

    /// <summary>The detail card's figures; <see cref="HasReleased"/> gates the
    /// Released one (hidden over a voucher nothing was given up on).</summary>
    public string DetailIssued { get; private set; } = string.Empty;
    public string DetailUsed { get; private set; } = string.Empty;
    public string DetailReleased { get; private set; } = string.Empty;
    public string DetailLeft { get; private set; } = string.Empty;
    public bool HasReleased => DetailReleased.Length > 0;

    /// <summary>The detail card's QR as a picture; <c>null</c> while there is
    /// nothing to show — never an invented code.</summary>
    public Avalonia.Media.IImage? QrImage { get; private set; }

    /// <summary>Whether the card has a code to point at.</summary>
    public bool HasQr => QrImage is not null;

    /// <summary>The detail card's cells (issued, by, held by, ends, came from,
    /// and a note or the revocation reason when there is one).</summary>
    public IReadOnlyList<IdentityCell> DetailFacts { get; private set; } = Array.Empty<IdentityCell>();

    /// <summary>Ledger rows of the detail card, newest first, each ready to
    /// render: when, what happened, by whom, the related document, and how the
    /// held value moved.</summary>
    public ObservableCollection<VoucherEntryRowViewModel> DetailEntries { get; } = new();

    /// <summary>
    /// Whether the signed-in user may change the voucher on screen — a viewer
    /// gets the record without the buttons.
    /// </summary>
    public bool CanChangeDetail
    {
        // A revoked voucher can neither be changed nor taken back again.
        get => CanManage && current is not null && current.Voucher.Status != StoreCreditVoucherStatus.Revoked;
    }

    /// <summary>Whether the voucher on screen may be taken back: the same standing as changing it, since a
    /// revoked voucher can be neither.</summary>
    public bool CanRevokeDetail => CanChangeDetail;

    /// <summary>Whether the detail on screen has the shop's printer to write
    /// to.</summary>
    public bool CanPrintDetail => services.Documents is not null && current is not null;

    /// <summary>Whether the detail on screen can be shared.</summary>
    public bool CanShareDetail => services.Documents is not null && current is not null;

    /// <summary>The print/share result sentence (inside the open detail), or
    /// empty when there is nothing to report.</summary>
    public string DocNotice => docNotice;

    /// <summary>Whether the document actions have something to say.</summary>
    public bool HasDocNotice => docNotice.Length > 0;

    /// <summary>
    /// Says the outcome of a print or a share inside the open detail, and as a
    /// notifier toast.
    /// </summary>
    private void SayDocument(string sentence)
    {
        docNotice = sentence;
        if (sentence.Length > 0)
        {
            services.Notifier?.Info(sentence);
        }
    }

    /// <summary>
    /// Opens the detail card of the voucher with <paramref name="issueUid"/>.
    /// Returns whether the card opened; when the voucher could not be read the
    /// list stays as it is and the page says so.
    /// </summary>
    public async Task<bool> OpenAsync(Guid issueUid)
    {
        notice = string.Empty;
        docNotice = string.Empty;
        StoreCreditVoucherDetail? hit = await ReadDetailAsync(issueUid).ConfigureAwait(true);
        if (hit is null)
        {
            // The failure sentence is raised over the list, which keeps its rows; no surface
            // opens.
            failure = services.Localiser.Text(StoreCreditVouchersStringKeys.RefuseUnknown);
            Refresh();
            return false;
        }
        failure = string.Empty;
        current = hit;
        surface = Surface.Detail;
        Refresh();
        return true;
    }

    /// <summary>Closes the detail card; the list is still the current page.</summary>
    public void CloseDetail()
    {
        // Closing drops the detail and any edit or revoke refusal, then hands the keyboard back to
        // the find box.
        surface = Surface.None;
        current = null;
        editRefusal = string.Empty;
        revokeRefusal = string.Empty;
        Refresh();
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One verb for the page's back navigation: dismiss the leave question, then
    /// step back through surfaces — edit and revoke to detail, detail closes.
    /// </summary>
    public bool Escape()
    {
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }
        switch (surface)
        {
            case Surface.Detail:
                CloseDetail();
                return true;
            case Surface.Edit or Surface.Revoke:
                RequestBack();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The close/cancel verb: a dirty edit asks the leave question first,
    /// a clean surface goes straight back to detail.
    /// </summary>
    public void RequestBack()
    {
        if (IsDirty)
        {
            // The question is asked with a no-op proceed; closing back to the detail is left to
            // the question itself.
            LeaveQuestion.Ask(() => { });
            return;
        }
        BackToDetail();
    }

    /// <summary>
    /// Closes the edit or revoke surface back to the detail card — refuses while
    /// a write is in flight.
    /// </summary>
    public void BackToDetail()
    {
        // Nothing closes while a write is in flight, so the surface a pending result lands on
        // stays the one that sent it.
        if (current is null || busy)
        {
            return;
        }
        surface = Surface.Detail;
        editRefusal = string.Empty;
        revokeRefusal = string.Empty;
        Refresh();
    }

    #endregion

    #region Document verbs (print, share)

    /// <summary>
    /// Prints the open detail's voucher through <see cref="VoucherDocuments.Print"/>.
    /// </summary>
    public async Task PrintAsync(CancellationToken cancellationToken = default)
    {
        if (services.Documents is not { } documents || current is null || busy)
        {
            return;
        }
        var voucher = current.Voucher;
        busy = true;
        docNotice = string.Empty;
        Refresh();
        try
        {
            string result = await documents.Print(voucher, HolderOf(voucher.HolderUid), cancellationToken).ConfigureAwait(true);
            SayDocument(result);
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Shares the open detail's voucher through <see cref="VoucherDocuments.Share"/>.
    /// </summary>
    public async Task ShareAsync(CancellationToken cancellationToken = default)
    {
        if (services.Documents is not { } documents || current is null || busy)
        {
            return;
        }
        var voucher = current.Voucher;
        VoucherHolder holder = HolderOf(voucher.HolderUid);
        busy = true;
        docNotice = string.Empty;
        Refresh();
        try
        {
            string result = await documents.Share(voucher, holder, cancellationToken).ConfigureAwait(true);
            SayDocument(result);
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    #endregion

    #region Edit surface

    private PickerOption? editHolder;
    private bool busy;

    /// <summary>The holders the edit picker offers, the current holder
    /// included.</summary>
    public IReadOnlyList<PickerOption> EditHolders { get; private set; } = Array.Empty<PickerOption>();

    /// <summary>The holder the edited voucher is transferred to — null reads
    /// as the unnamed holder; set from <see cref="BeginEditAsync"/>.</summary>
    public PickerOption? EditHolder { get => editHolder; set { editHolder = value; Notify(nameof(EditHolder)); } }

    /// <summary>
    /// The last day the edited voucher is valid (date only; null = no end); set
    /// from <see cref="BeginEditAsync"/> and chosen on the calendar.
    /// </summary>
    private DateOnly? editEnds;

    public DateOnly? EditEndsDate { get => editEnds; set { editEnds = value; Notify(nameof(EditEndsDate)); } }

    private string editNote = string.Empty;

    /// <summary>The note the edited voucher carries afterwards (empty when the
    /// field is left blank — clearing a note is a change).</summary>
    public string EditNote { get => editNote; set => editNote = value ?? string.Empty; }

    private string editReason = string.Empty;

    /// <summary>Why the voucher is being changed — required on the edit
    /// form.</summary>
    public string EditReason
    {
        get => editReason;
        set { editReason = value ?? string.Empty; Notify(nameof(CanSaveEdit)); }
    }

    /// <summary>Whether the edit can be confirmed — a reason typed and nothing
    /// else in flight.</summary>
    public bool CanSaveEdit => !busy && editReason.Trim().Length > 0;

    private string editRefusal = string.Empty;

    /// <summary>The sentence over the edit form when the change was not
    /// written.</summary>
    public string EditRefusal => editRefusal;

    /// <summary>Whether an edit refusal is on screen, for binding
    /// visibility.</summary>
    public bool HasEditRefusal => editRefusal.Length > 0;

    /// <summary>The edit surface's heading for the voucher being changed —
    /// "Edit store credit voucher T00001".</summary>
    public string EditTitle { get; private set; } = string.Empty;

    /// <summary>The edit surface's account line — what the voucher stands at, so
    /// a person sees what the edit leaves untouched
    /// ("Issued RM 60.00 · used RM 50.00 · left RM 10.00").</summary>
    public string EditLockedLine { get; private set; } = string.Empty;

    /// <summary>
    /// Opens the edit surface for the open detail's voucher, the form filled
    /// from the voucher and the holder picker read from the holders port.
    /// </summary>
    public async Task BeginEditAsync()
    {
        if (current is not { } detail || !CanChangeDetail || busy)
        {
            return;
        }
        var voucher = detail.Voucher;
        VoucherHolder holder = HolderOf(voucher.HolderUid);

        // The holder list is read off the UI thread. The current holder is then looked up in it by
        // uid.
        var options = (await Task.Run(services.Holders).ConfigureAwait(true))
            .Select(OptionOf).ToList();
        // Insert the current holder only when the read did not return it.
        if (holder.IsNamed && options.All(option => !Equals(option.Key, holder.Uid)))
        {
            options.Insert(0, OptionOf(holder));
        }
        EditHolders = options;
        editHolder = holder.IsNamed
            ? options.First(option => Equals(option.Key, holder.Uid))
            : null;
        // The expiry instant is shown as the last business day it falls on. That is the same day
        // SaveEditAsync compares against to decide whether the date moved.
        editEnds = voucher.ExpiresAtUtc is { } until ? services.LastDayOf(until) : null;
        editNote = voucher.Note;
        editReason = string.Empty;
        editRefusal = string.Empty;
        // The opened values are snapshots against which IsDirty compares. They must be taken after
        // the form fields are filled.
        openedHolderKey = editHolder?.Key;
        openedEnds = editEnds;
        openedNote = editNote;
        surface = Surface.Edit;
        Refresh();
    }

    /// <summary>
    /// Confirms the edit on the open detail — expiry, holder and note through
    /// the guarded write, then the fresh record read back into the view.
    /// </summary>
    public async Task SaveEditAsync(CancellationToken cancellationToken = default)
    {
        if (current is not { } detail || !CanSaveEdit)
        {
            return;
        }
        var before = detail.Voucher;
        // Resend the instant already there when the date has not moved; a
        // chosen date becomes the end of that day.
        DateTimeOffset? before2 = before.ExpiresAtUtc; DateOnly? beforeDay = before2 is { } at ? services.LastDayOf(at) : null;
        // If the chosen day equals the day the voucher already ends on, the stored instant is sent
        // back untouched, so an edit to the holder or the note does not shift the expiry time. A
        // new day is turned into its end instant by EndsAfter, and no day means no expiry.
        DateTimeOffset? expiry = editEnds == beforeDay
            ? before.ExpiresAtUtc
            : editEnds is { } chosen ? services.EndsAfter(chosen) : null;
        // No chosen holder is sent as Guid.Empty, which this page reads as the unnamed holder.
        var request = new EditStoreCreditVoucher(before.IssueUid, editHolder?.Key is Guid holderUid ? holderUid : Guid.Empty, expiry, editNote.Trim(), editReason.Trim());
        busy = true;
        editRefusal = string.Empty;
        Refresh();
        try
        {
            var actor = services.Actors.BeginActionAs();
            var reported = await Task.Run(() => services.Edit.InvokeAsync(actor, request, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // Only an Allow verdict whose result was applied counts as written. Every other
            // outcome shows its refusal and keeps the form open with the user's input.
            if (reported.Verdict != GuardVerdict.Executed || reported.Result is not { Applied: true })
            {
                editRefusal = RefusalOf(reported);
                return;
            }
            Say(services.Localiser.Text(StoreCreditVouchersStringKeys.NoticeEdited,
                new Dictionary<string, string> { ["number"] = before.Number }));
        }
        catch (Exception up) when (up is not OutOfMemoryException and not OperationCanceledException)
        {
            editRefusal = services.Localiser.Text(StoreCreditVouchersStringKeys.RefuseFailed);
            return;
        }
        finally
        {
            busy = false;
            Refresh();
        }
        // The reload runs only after a successful write, because both failure paths return inside
        // the try, and it runs after busy is cleared. The detail is then reread so the card shows
        // the stored record, not the form's values.
        await ReloadAfterChangeAsync(before.IssueUid).ConfigureAwait(true);
    }
    #endregion
    #region Revoke surface

    private string revokeReason = string.Empty;

    /// <summary>Why the voucher is being taken back — required, and kept in the
    /// voucher's own history.</summary>
    public string RevokeReason
    {
        get => revokeReason;
        set
        {
            revokeReason = value ?? string.Empty;
            Notify(nameof(CanConfirmRevoke));
            Notify(nameof(RevokeNeedsReason));
        }
    }

    /// <summary>Whether the revocation can be confirmed — a reason typed.</summary>
    public bool CanConfirmRevoke => !busy && revokeReason.Trim().Length > 0;

    /// <summary>The form sentence for the missing reason; empty over a typed
    /// reason.</summary>
    public string RevokeNeedsReason => CanConfirmRevoke ? string.Empty : services.Localiser.Text(StoreCreditVouchersStringKeys.RefuseReason);

    private string revokeRefusal = string.Empty;

    /// <summary>The sentence over the confirmation when the revocation was not
    /// written — nothing was taken.</summary>
    public string RevokeRefusal => revokeRefusal;

    /// <summary>Whether a revoke refusal is on screen, for binding
    /// visibility.</summary>
    public bool HasRevokeRefusal => revokeRefusal.Length > 0;

    /// <summary>The confirmation's heading — the voucher by its own number.</summary>
    public string RevokeTitle { get; private set; } = string.Empty;

    /// <summary>The voucher's figures on the confirmation.</summary>
    public string RevokeIssued { get; private set; } = string.Empty;
    public string RevokeUsed { get; private set; } = string.Empty;
    public string RevokeTakenBack { get; private set; } = string.Empty;

    /// <summary>The consequence sentence for a voucher something was already
    /// spent on.</summary>
    public string RevokeWarning { get; private set; } = string.Empty;

    /// <summary>The same consequence for a voucher nothing was spent on
    /// yet.</summary>
    public string RevokePlain { get; private set; } = string.Empty;

    /// <summary>The confirm button's own text, naming the amount taken back
    /// ("Take RM 60.00 back").</summary>
    public string RevokeConfirmText { get; private set; } = string.Empty;

    /// <summary>
    /// Opens the revocation confirmation on the open detail: the consequence
    /// sentence, the reason required, the confirm in red.
    /// </summary>
    /// <remarks>
    /// No data read.
    /// </remarks>
    public void BeginRevoke()
    {
        if (!CanRevokeDetail || busy)
        {
            return;
        }
        // Fresh each opening — an opening keeps nothing from the last refusal.
        revokeReason = string.Empty;
        revokeRefusal = string.Empty;
        surface = Surface.Revoke;
        Refresh();
    }

    /// <summary>
    /// Confirms the revocation on the open detail through the guarded write; a
    /// refusal is said under the form heading.
    /// </summary>
    public async Task ConfirmRevokeAsync(CancellationToken cancellationToken = default)
    {
        if (current is not { } detail || !CanConfirmRevoke)
        {
            return;
        }
        var voucher = detail.Voucher;
        // The value left on screen is sent with the request, so the write can judge it against the
        // stored amount. A mismatch is one of the verdicts RefusalOf words, for example Moved or
        // NothingLeft.
        var request = new RevokeStoreCreditVoucher(voucher.IssueUid, revokeReason.Trim(), voucher.Left);
        busy = true;
        revokeRefusal = string.Empty;
        Refresh();
        try
        {
            var actor = services.Actors.BeginActionAs();
            var reported = await Task.Run(() => services.Revoke.InvokeAsync(actor, request, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // The success sentence names the amount the write reports it took back, which may
            // differ from the figure the confirmation showed.
            if (reported.Verdict != GuardVerdict.Executed || reported.Result is not { Applied: true } confirmed)
            {
                revokeRefusal = RefusalOf(reported);
                return;
            }
            Say(services.Localiser.Text(StoreCreditVouchersStringKeys.NoticeRevoked,
                new Dictionary<string, string>
                {
                    ["number"] = voucher.Number,
                    ["amount"] = services.Formatter.Amount(confirmed.Amount),
                }));
        }
        catch (Exception up) when (up is not OutOfMemoryException and not OperationCanceledException)
        {
            revokeRefusal = services.Localiser.Text(StoreCreditVouchersStringKeys.RefuseFailed);
            return;
        }
        finally
        {
            busy = false;
            Refresh();
        }
        await ReloadAfterChangeAsync(voucher.IssueUid).ConfigureAwait(true);
    }
    #endregion
    #region Reloading and resolution

    /// <inheritdoc />
    public void Dispose()
    {
        disposed = true;
        // A load in flight may finish after the user has gone; bumping the
        // generation keeps its result from landing.
        generation++;
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>
    /// Reads the book into the page: the current month's vouchers, the spend
    /// reported for it, and the holders the rows name — with a generation fence
    /// so a result for a page the person has left never lands.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }
        // Each load takes a fresh generation number. Every later step compares against it, so only
        // the newest load, on a page that is not disposed, may write its result. The increment is
        // unchecked because the value is only ever compared for equality, so wrapping past
        // int.MaxValue does no harm.
        int mine = unchecked(++generation);
        try
        {
            var actor = services.Actors.BeginActionAs();
            DateOnly today = services.Today();
            // The current calendar month, through the injected period bounds.
            var (from, to) = services.Bounds(new DateOnly(today.Year, today.Month, 1), today);
            var query = new StoreCreditVoucherQuery(null, from, to);
            GuardedOutcome<StoreCreditVoucherBook> outcome = await Task.Run(
                () => services.View.InvokeAsync(actor, query, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // This check follows the await because another LoadAsync, or Dispose, may have bumped
            // the generation while the read ran. A stale book must not overwrite a newer one.
            if (disposed || mine != generation)
            {
                return;
            }
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } book)
            {
                // A refusal is not a book: keeping the old rows on screen would
                // let the user keep acting on vouchers they may no longer touch.
                // Empty the list and say why on the page.
                all = Array.Empty<StoreCreditVoucher>();
                visible = Array.Empty<StoreCreditVoucher>();
                failure = string.Empty;
                refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                    ? services.Localiser.Text(global::TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice)
                    : services.Localiser.Text(StoreCreditVouchersStringKeys.Refused);
            }
            else
            {
                refusal = string.Empty;
                failure = string.Empty;
                all = book.Vouchers;
                // A book that reports no spend for the period shows zero on the Used tile rather
                // than a blank.
                usedThisMonth = book.UsedInPeriod ?? Money.Zero(services.Currency);
                // The holders the loaded vouchers name, each read once.
                Guid[] uids = all.Select(voucher => voucher.HolderUid).Where(uid => uid != Guid.Empty).Distinct().ToArray();
                var people = await Task.Run(() => uids.ToDictionary(uid => uid, services.HolderOf), cancellationToken)
                    .ConfigureAwait(true);
                // The holder read is a second await, so the fence is checked again. Without it, a
                // late holder map could replace the holders of a newer load.
                if (disposed || mine != generation)
                {
                    return;
                }
                // The map is cleared and refilled only after the fence passes, so holders of a
                // superseded load never mix with the current ones.
                holders.Clear();
                foreach (var (uid, person) in people)
                {
                    holders[uid] = person;
                }
            }
            hasLoaded = true;
            Refresh();
        }
        catch (OperationCanceledException)
        {
            // Cancelled on purpose — nothing to say.
        }
        catch (Exception up) when (up is not OutOfMemoryException)
        {
            // A read failure leaves the rows in place, unlike a refusal, and lays the failure
            // sentence over them. Setting hasLoaded lets the page leave its first-load state even
            // though nothing was read.
            if (!disposed && mine == generation)
            {
                hasLoaded = true;
                failure = services.Localiser.Text(StoreCreditVouchersStringKeys.Failed);
                Refresh();
            }
        }
    }

    /// <summary>
    /// A voucher search by Enter: a scanned or typed code of one of this shop's
    /// vouchers picks it out, a code of another shop or one that cannot be
    /// verified says so, and anything else narrows the loaded list by number,
    /// holder name or phone.
    /// </summary>
    public async Task SearchAsync()
    {
        string term = searchText.Trim();
        // The committed term is stored before the scan is awaited. The check after the await
        // compares against it, so a second Enter made meanwhile wins.
        searched = term;
        pageIndex = 0;
        notice = string.Empty;
        scanProblem = string.Empty;
        scanHit = null;
        // An empty term is a plain reset: nothing is scanned, and the list shows the chip's narrow
        // unfiltered.
        if (term.Length == 0)
        {
            Refresh();
            return;
        }
        var scan = await Task.Run(() => services.Scan(term)).ConfigureAwait(true);
        // A result for a term the page has moved past, or for a page left
        // meanwhile, never lands: a fast Enter-then-Enter must not leave the
        // earlier verdict on top of the later list.
        if (disposed || !string.Equals(searched, term, StringComparison.Ordinal))
        {
            return;
        }
        switch (scan.Kind)
        {
            case VoucherScanKind.OtherShop:
                scanProblem = services.Localiser.Text(StoreCreditVouchersStringKeys.ScanOtherShop);
                break;
            case VoucherScanKind.NotVerified:
                scanProblem = services.Localiser.Text(StoreCreditVouchersStringKeys.ScanNotVerified);
                break;
            case VoucherScanKind.ThisShop:
                var hit = all.FirstOrDefault(voucher =>
                    string.Equals(voucher.Number, scan.Number, StringComparison.Ordinal));
                // The code belongs to this shop, but its number is not in the loaded book, which
                // holds only the current month's read. That case is said as not found rather than
                // shown as an empty list.
                if (hit is null)
                {
                    scanProblem = services.Localiser.Text(StoreCreditVouchersStringKeys.ScanNotFound);
                }
                else
                {
                    // A scan is an unambiguous pick: the hit is the whole visible
                    // list, and the notice names it.
                    scanHit = hit.IssueUid;
                    Say(services.Localiser.Text(StoreCreditVouchersStringKeys.ScanFound,
                        new Dictionary<string, string> { ["number"] = hit.Number, ["left"] = services.Formatter.Amount(hit.Left) }));
                }
                break;
        }
        // The same cue a product scan that found nothing sounds.
        if (scanProblem.Length > 0)
        {
            services.Sound?.Report(ProductEntryOutcome.Unresolved);
            services.Notifier?.Warning(scanProblem);
        }
        Refresh();
    }

    /// <summary>
    /// Asks for the find to take the keyboard (the view binds this to focusing
    /// the search box — the scan path is the same box).
    /// </summary>
    public void BeginScan()
    {
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Clears the search and returns to the first page of the current
    /// filter — and drops any scan hit, which would otherwise outlive the
    /// search it was made through.</summary>
    public void ClearSearch()
    {
        searchText = string.Empty;
        searched = string.Empty;
        scanProblem = string.Empty;
        scanHit = null;
        notice = string.Empty;
        pageIndex = 0;
        Refresh();
    }

    private async Task ReloadAfterChangeAsync(Guid issueUid)
    {
        await LoadAsync().ConfigureAwait(true);
        current = await ReadDetailAsync(issueUid).ConfigureAwait(true);
        surface = current is null ? Surface.None : Surface.Detail;
        Refresh();
    }

    /// <summary>
    /// Reads one voucher's detail by its issue uid and resolves the people it
    /// names; null when it was refused or could not be read.
    /// </summary>
    private async Task<StoreCreditVoucherDetail?> ReadDetailAsync(Guid issueUid)
    {
        try
        {
            var actor = services.Actors.BeginActionAs();
            var query = new StoreCreditVoucherQuery(issueUid, null, null);
            GuardedOutcome<StoreCreditVoucherBook> outcome = await Task.Run(
                () => services.View.InvokeAsync(actor, query, CancellationToken.None)).ConfigureAwait(true);
            // Only an Allow verdict yields a detail. A refusal and a failed read both come back as
            // null, and callers treat them alike.
            StoreCreditVoucherDetail? detail = outcome.Verdict == GuardVerdict.Executed ? outcome.Result?.Detail : null;
            if (detail is not null)
            {
                await ResolvePeopleAsync(detail).ConfigureAwait(true);
            }
            return detail;
        }
        catch (Exception up) when (up is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the staff names and the holders a detail names that the page does
    /// not know yet.
    /// </summary>
    private async Task ResolvePeopleAsync(StoreCreditVoucherDetail detail)
    {
        Guid[] users = detail.Entries.Select(entry => entry.UserUid)
            .Append(detail.Voucher.IssuedByUid)
            .Distinct().ToArray();
        // Holders already known are not read again. Staff names are reread for every detail, so a
        // renamed user shows the current name.
        Guid[] customers = detail.Entries.SelectMany(entry => new[] { entry.HolderBefore, entry.HolderAfter })
            .Append(detail.Voucher.HolderUid)
            .Where(uid => uid != Guid.Empty && !holders.ContainsKey(uid))
            .Distinct().ToArray();
        // Both name reads run together off the UI thread; the results are merged into the page
        // maps back on it.
        var (staff, people) = await Task.Run(() => (
            users.ToDictionary(uid => uid, uid => services.NameOf(uid)),
            customers.ToDictionary(uid => uid, uid => services.HolderOf(uid)))).ConfigureAwait(true);
        foreach (var (uid, name) in staff)
        {
            names[uid] = name;
        }
        foreach (var (uid, holder) in people)
        {
            holders[uid] = holder;
        }
    }

    /// <summary>The display name of a staff member, or empty when
    /// unknown.</summary>
    private string NameOf(Guid userUid)
        => names.TryGetValue(userUid, out var name) ? name : string.Empty;

    /// <summary>The sentence for a change that was not written, by the guard's
    /// and the voucher's verdict.</summary>
    private string RefusalOf(GuardedOutcome<StoreCreditVoucherChange> outcome)
    {
        var localiser = services.Localiser;
        if (outcome.Verdict == GuardVerdict.LicenceLocked)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.RefuseLocked);
        }
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } change)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.RefuseNotPermitted);
        }
        return localiser.Text(change.Verdict switch
        {
            StoreCreditVoucherVerdict.ReasonRequired => StoreCreditVouchersStringKeys.RefuseReason,
            StoreCreditVoucherVerdict.NothingLeft => StoreCreditVouchersStringKeys.RefuseNothingLeft,
            StoreCreditVoucherVerdict.AlreadyRevoked => StoreCreditVouchersStringKeys.RefuseAlreadyRevoked,
            StoreCreditVoucherVerdict.Moved => StoreCreditVouchersStringKeys.RefuseMoved,
            StoreCreditVoucherVerdict.NothingChanged => StoreCreditVouchersStringKeys.RefuseNothingChanged,
            StoreCreditVoucherVerdict.ExpiryInPast => StoreCreditVouchersStringKeys.RefuseExpiryInPast,
            StoreCreditVoucherVerdict.Unknown => StoreCreditVouchersStringKeys.RefuseUnknown,
            StoreCreditVoucherVerdict.NotPermitted => StoreCreditVouchersStringKeys.RefuseNotPermitted,
            _ => StoreCreditVouchersStringKeys.RefuseFailed,
        });
    }

    /// <summary>A holder as a picker option: name over phone, keyed by
    /// uid.</summary>
    private static PickerOption OptionOf(VoucherHolder holder)
        => new(holder.Uid, holder.Name, holder.Phone);

    private void ResolveSurfaces()
    {
        if (current is not { } detail)
        {
            ClearSurfaces();
            return;
        }
        var localiser = services.Localiser;
        var format = services.Formatter;
        var voucher = detail.Voucher;
        VoucherHolder holder = HolderOf(voucher.HolderUid);
        string nobody = localiser.Text(StoreCreditVouchersStringKeys.NoName);

        DetailTitle = voucher.Number;
        DetailSubtitle = localiser.Text(StoreCreditVouchersStringKeys.PanelSubtitle,
            new Dictionary<string, string> { ["holder"] = holder.IsNamed ? holder.Name : nobody });
        (DetailStatus, DetailStatusTone) = StatusOf(voucher);
        DetailIssued = format.Amount(voucher.Issued);
        DetailUsed = format.Amount(voucher.Redeemed);
        // Released is shown only when something was actually released; the card hides the row
        // otherwise.
        DetailReleased = voucher.Released.ScaledUnits > 0 ? format.Amount(voucher.Released) : string.Empty;
        DetailLeft = format.Amount(voucher.Left);
        // The card's code is drawn as a monochrome bitmap, redrawn only when the
        // code itself changed (Refresh runs several times per card).
        string payload = services.QrPayloadOf(voucher);
        // Refresh runs several times per card, so the bitmap is redrawn only when the payload text
        // changes. An empty payload gives no picture rather than a code of nothing.
        if (!string.Equals(payload, qrPayload, StringComparison.Ordinal))
        {
            var picture = payload.Length == 0 ? null : services.QrPicture(payload);
            QrImage = picture is null ? null : MonochromeBitmapImage.Draw(picture);
            qrPayload = payload;
        }

        // The revocation reason comes from the last revoke entry.
        DetailFacts = new IdentityCell[]
        {
            new(localiser.Text(StoreCreditVouchersStringKeys.FactIssued), format.DateAndTime(voucher.IssuedAtUtc), true),
            new(localiser.Text(StoreCreditVouchersStringKeys.FactIssuedBy), NameOf(voucher.IssuedByUid)),
            new(localiser.Text(StoreCreditVouchersStringKeys.FactHeldBy), holder.IsNamed
                ? holder.Name + (holder.Phone.Length > 0 ? "  " + holder.Phone : string.Empty) : nobody),
            new(localiser.Text(StoreCreditVouchersStringKeys.FactEnds), EndsText(voucher.ExpiresAtUtc)),
            new(localiser.Text(StoreCreditVouchersStringKeys.FactCameFrom), localiser.Text(StoreCreditVouchersStringKeys.FactCameFromValue,
                new Dictionary<string, string> { ["number"] = voucher.Number })),
        }.Concat(voucher.Note.Length == 0 ? Array.Empty<IdentityCell>()
            : new[] { new IdentityCell(localiser.Text(StoreCreditVouchersStringKeys.FactNote), voucher.Note) })
        .Concat(detail.Entries
            .LastOrDefault(entry => entry.Kind == StoreCreditDirection.Revoked) is { } revoke
            ? new[] { new IdentityCell(localiser.Text(StoreCreditVouchersStringKeys.FactRevoked), revoke.Reason) }
            : Array.Empty<IdentityCell>())
        .ToArray();
        DetailEntries.Clear();
        foreach (VoucherEntryRowViewModel row in EntryRowsOf(detail, nobody))
        {
            DetailEntries.Add(row);
        }

        string number = voucher.Number;
        EditTitle = localiser.Text(StoreCreditVouchersStringKeys.EditTitle,
            new Dictionary<string, string> { ["number"] = number });
        EditLockedLine = localiser.Text(StoreCreditVouchersStringKeys.EditLocked,
            new Dictionary<string, string> { ["issued"] = format.Amount(voucher.Issued), ["used"] = format.Amount(voucher.Redeemed), ["left"] = format.Amount(voucher.Left) });
        RevokeTitle = localiser.Text(StoreCreditVouchersStringKeys.RevokeTitle,
            new Dictionary<string, string> { ["number"] = number });
        RevokeIssued = format.Amount(voucher.Issued);
        RevokeUsed = format.Amount(voucher.Redeemed);
        RevokeTakenBack = format.Amount(voucher.Left);
        var amounts = new Dictionary<string, string>
        {
            ["amount"] = format.Amount(voucher.Left),
            ["used"] = format.Amount(voucher.Redeemed),
        };
        RevokeWarning = localiser.Text(StoreCreditVouchersStringKeys.RevokeWarning, amounts);
        RevokePlain = localiser.Text(StoreCreditVouchersStringKeys.RevokePlain, amounts);
        RevokeConfirmText = localiser.Text(StoreCreditVouchersStringKeys.RevokeConfirm, amounts);
    }

    private void ClearSurfaces()
    {
        DetailTitle = string.Empty;
        DetailSubtitle = string.Empty;
        DetailStatus = string.Empty;
        DetailIssued = string.Empty;
        DetailUsed = string.Empty;
        DetailReleased = string.Empty;
        DetailLeft = string.Empty;
        QrImage = null;
        DetailFacts = Array.Empty<IdentityCell>();
        DetailEntries.Clear();
        // The remembered payload is reset along with the picture, so reopening the same voucher
        // draws its code again.
        qrPayload = string.Empty;
    }

    /// <summary>
    /// The payload the card's picture was last drawn from; the picture is
    /// redrawn only when the code changes.
    /// </summary>
    private string qrPayload = string.Empty;

    /// <summary>The ledger rows of an open voucher — walked oldest first to
    /// carry the held value, shown newest first; each change is told in words,
    /// naming both values. <paramref name="nobody"/> is the line for a holder
    /// the books no longer name.</summary>
    private List<VoucherEntryRowViewModel> EntryRowsOf(StoreCreditVoucherDetail detail, string nobody)
    {
        var localiser = services.Localiser;
        var format = services.Formatter;
        // The held value as it moved — issued adds, used and revoked subtract.
        Money held = Money.Zero(services.Currency);
        var rows = new List<VoucherEntryRowViewModel>();
        foreach (var entry in detail.Entries)
        {
            string staffName = NameOf(entry.UserUid);
            string head;
            string line = staffName;
            string change = string.Empty;
            switch (entry.Kind)
            {
                case StoreCreditDirection.Issued:
                    // The running value adds on issue and subtracts on use and revocation. Other
                    // entry kinds leave it unchanged.
                    held += entry.Amount;
                    head = localiser.Text(StoreCreditVouchersStringKeys.EntryIssued);
                    change = "+ " + format.AmountPlain(entry.Amount);
                    break;
                case StoreCreditDirection.Redeemed:
                    held -= entry.Amount;
                    head = localiser.Text(StoreCreditVouchersStringKeys.EntryUsed);
                    // A voided sale's use comes back as a negative use, and reads as added back.
                    change = entry.Amount.ScaledUnits < 0 ? "+ " + format.AmountPlain(-entry.Amount) : "− " + format.AmountPlain(entry.Amount);
                    break;
                case StoreCreditDirection.Revoked:
                    held -= entry.Amount;
                    head = localiser.Text(StoreCreditVouchersStringKeys.EntryRevoked);
                    change = "− " + format.AmountPlain(entry.Amount);
                    line = entry.Reason.Length > 0 ? staffName + " · " + entry.Reason : staffName;
                    break;
                default:
                    head = localiser.Text(StoreCreditVouchersStringKeys.EntryChanged);
                    line = staffName + " · " + ChangeText(entry, nobody);
                    break;
            }
            rows.Add(new VoucherEntryRowViewModel(format.DateAndTime(entry.At), head,
                line, entry.Document, change,
                format.AmountPlain(held.ScaledUnits < 0 ? Money.Zero(services.Currency) : held)));
        }
        // The list is built in the order the entries come in, oldest first, so the running value
        // adds up correctly, and is then reversed to show newest first.
        rows.Reverse();
        return rows;
    }

    /// <summary>One change's words, naming before and after, then the
    /// reason.</summary>
    private string ChangeText(StoreCreditVoucherEntry entry, string nobody)
    {
        var localiser = services.Localiser;
        var changes = new List<string>();
        // Only the fields that differ are named. An entry that changed neither expiry nor holder
        // and has no reason yields an empty line.
        if (entry.ExpiresBefore != entry.ExpiresAfter)
        {
            changes.Add(localiser.Text(StoreCreditVouchersStringKeys.EntryChangedEnds, new Dictionary<string, string>
            {
                ["before"] = EndsText(entry.ExpiresBefore),
                ["after"] = EndsText(entry.ExpiresAfter),
            }));
        }
        if (entry.HolderBefore != entry.HolderAfter)
        {
            VoucherHolder before = HolderOf(entry.HolderBefore);
            VoucherHolder after = HolderOf(entry.HolderAfter);
            changes.Add(localiser.Text(StoreCreditVouchersStringKeys.EntryChangedHolder, new Dictionary<string, string>
            {
                ["before"] = before.IsNamed ? before.Name : nobody,
                ["after"] = after.IsNamed ? after.Name : nobody,
            }));
        }
        if (entry.Reason.Length > 0)
        {
            changes.Add(entry.Reason);
        }
        return string.Join(" · ", changes);
    }

    private enum Surface
    {
        None,
        Detail,
        Edit,
        Revoke,
    }

    /// <summary>
    /// The chips' narrow, by status.
    /// </summary>
    private enum VoucherFilter
    {
        Active,
        UsedUp,
        Ended,
        Revoked,
        All,
    }
    #endregion
}
