/*
 * Drives the money-transfers screen by loading the current month's transfers for the acting user
 * into `loaded`. It derives the tiles, caption, empty and truncated texts, and one 12-row page of
 * rows from that list. The `New` and `Detail` child view models raise `Moved` and `Voided`, and
 * each of those triggers a reload. Their property changes are relayed as notifications for the
 * dialog layer. A generation counter lets only the newest load apply its result, and `Dispose`
 * bumps it and unhooks every child handler.
 */
using System.Collections.Concurrent;
using FluentIcons.Common;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Core;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Finance;

/// <summary>The money-transfers screen: this month's transfers in pages with two
/// summary tiles, a dialog for a new transfer and a transfer detail with void.</summary>
public sealed partial class MoneyTransfersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
  /// <summary>
  /// Rows per page, used both by the ceiling division in `PageCount` and by the skip/take in
  /// `RebuildRows`.
  /// </summary>
  public const int PageSize = 12;

  private readonly MoneyTransfersServices services;
  /// <summary>
  /// Holds the last list that loaded successfully; it is null before the first load and after a
  /// refusal, and every count, tile and row reads from it.
  /// </summary>
  private TransferList? loaded;
  private int pageIndex;
  /// <summary>
  /// Each `LoadAsync` and `Dispose` increments this; a load applies its result only while its
  /// captured number still matches, so a slower older load cannot overwrite a newer one.
  /// </summary>
  private int generation;
  private bool disposed;
  private IDisposable? leaveRegistration;
  /// <summary>
  /// An empty string means the message is absent; the `Has`/`Is` properties below test only
  /// `Length`.
  /// </summary>
  private string notice = string.Empty;
  private string refusal = string.Empty;
  private string failure = string.Empty;

  public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
  public string EscapeKey { get; private set; } = string.Empty;
  public string NewKey { get; private set; } = string.Empty;
  public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];
  public BatchCollection<TransferRowViewModel> Rows { get; } = new();
  public string Caption { get; private set; } = string.Empty;
  public string EmptyText { get; private set; } = string.Empty;
  public string TruncatedText { get; private set; } = string.Empty;

  public MoneyTransfersPageViewModel(MoneyTransfersServices services)
  {
    ArgumentNullException.ThrowIfNull(services);
    this.services = services;
    this.Affix = MoneyAffix.From(services.Formatter);
    this.PageKeys = new PageKeys(
      services.Localiser,
      null,
      SalesCommand.PageNew,
      SalesCommand.PageSave);
    this.New = new NewTransferViewModel(services);
    this.Detail = new TransferDetailViewModel(services);
    // These four subscriptions are removed in `Dispose`, so the two lists must be kept in step.
    this.New.Moved += this.OnMoved;
    this.New.PropertyChanged += this.OnChildChanged;
    this.Detail.Voided += this.OnVoided;
    this.Detail.PropertyChanged += this.OnChildChanged;
    this.LeaveQuestion = new DraftLeaveQuestion(services.Localiser, this.New.Cancel);
    // `IsNewShown`, placement, width and accessible name all depend on whether the question is
    // open, so its own changes re-raise them.
    this.LeaveQuestion.PropertyChanged += (_, _) => this.NotifyLayer();
    // Runs once here so `Words` is filled before anything reads it; `DialogAccessibleName` indexes
    // `Words["panel_title"]` directly.
    this.Resolve();
  }

  public PageKeys PageKeys { get; }
  public NewTransferViewModel New { get; }
  public TransferDetailViewModel Detail { get; }

  public DraftLeaveQuestion LeaveQuestion { get; }
  public NavigationDestination Destination => NavigationDestination.MoneyTransfers;
  public bool IsDirty => this.New.IsDirty;
  public IValueFormatter Formatter => services.Formatter;

  public void AskToLeave(Action proceed) => this.LeaveQuestion.Ask(proceed);

  public void RequestCloseNew()
  {
    if (this.New.IsDirty)
    {
      // The proceed action is empty here; the question was built with `New.Cancel` in the
      // constructor.
      this.LeaveQuestion.Ask(() => { });
      return;
    }

    this.New.Cancel();
  }

  public TableChromeText TableChrome { get; private set; } = null!;
  public MoneyAffix Affix { get; }
  public bool HasTiles => this.Tiles.Count > 0;

  public int PageIndex
  {
    get => this.pageIndex;
    set
    {
      // With 30 rows, `PageCount` is 3, so 5 becomes 2 and -1 becomes 0; with no rows only page 0
      // is possible.
      int clamped = Math.Clamp(value, 0, Math.Max(0, this.PageCount - 1));
      if (this.pageIndex == clamped)
        return;

      this.pageIndex = clamped;
      this.RebuildRows();
      this.Notify();
      this.Notify(nameof(Rows));
    }
  }

  public int TotalRows => this.loaded?.Rows.Count ?? 0;
  /// <summary>
  /// Ceiling division: 25 rows gives (25+11)/12 = 3, and 0 rows still gives 1, so there is always a
  /// page.
  /// </summary>
  public int PageCount => Math.Max(1, (this.TotalRows + PageSize - 1) / PageSize);
  public bool IsTruncated => this.loaded is { Truncated: true };
  public string Notice => this.notice;
  public bool HasNotice => this.notice.Length > 0;
  public string Refusal => this.refusal;
  public bool IsRefused => this.refusal.Length > 0;
  public string Failure => this.failure;
  public bool HasFailure => this.failure.Length > 0;
  public bool HasMessages => this.HasFailure || this.IsRefused;
  public bool ShowsList => !this.IsRefused;
  public bool IsDetail => this.Detail.IsOpen;
  public bool IsList => !this.Detail.IsOpen;
  public bool CanMove => this.New.CanMove;
  /// <summary>
  /// Empty when this terminal originates; otherwise it holds the sentence built from the current
  /// standing.
  /// </summary>
  public string CoordinatorNotice => services.Standing.ThisTerminalOriginates ? string.Empty : CoordinatorSentence.For(services.Standing, services.Localiser);
  public bool HasCoordinatorNotice => this.CoordinatorNotice.Length > 0;

  /// <summary>Something with its own surface is open over the screen.</summary>
  public bool IsAnyDialogOpen => this.New.IsOpen || this.Detail.IsVoidOpen || this.LeaveQuestion.IsOpen;

  /// <summary>The dialog is showing its own form. Held back while the draft question
  /// is up, so that the form can never stay visible under a question already open.</summary>
  public bool IsNewShown => this.New.IsOpen && !this.LeaveQuestion.IsOpen;

  /// <summary>
  /// The form sits at the inline end, while the leave question and the void dialog are centred; the
  /// form is also wider at 600 than the other dialogs at 480.
  /// </summary>
  public ModalDialogPlacement DialogPlacement => !this.LeaveQuestion.IsOpen && this.New.IsOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;
  public double DialogWidth => this.IsNewShown ? 600 : 480;

  /// <summary>
  /// Picks the question's title first, then the form's title, and otherwise the void title,
  /// matching the order in which the surfaces cover each other.
  /// </summary>
  public string DialogAccessibleName => this.LeaveQuestion.IsOpen
    ? this.LeaveQuestion.Dialog.Title
    : this.New.IsOpen
    ? this.Words["panel_title"]
    : this.Detail.VoidTitle;

  private void NotifyLayer()
  {
    this.Notify(nameof(this.IsAnyDialogOpen));
    this.Notify(nameof(this.IsNewShown));
    this.Notify(nameof(this.DialogPlacement));
    this.Notify(nameof(this.DialogWidth));
    this.Notify(nameof(this.DialogAccessibleName));
  }

  private void Say(string sentence)
  {
    // The sentence is always stored, but only a non-empty one goes to the notifier, which may be
    // absent.
    this.notice = sentence;
    if (sentence.Length > 0)
      services.Notifier?.Info(sentence);
  }

  public void OnShown(bool firstTime)
  {
    if (!this.disposed)
    {
      // `??=` registers at most once per showing; `OnHidden` disposes it and sets it to null, so
      // the next showing registers again.
      this.leaveRegistration ??= this.services.DraftLeave?.Register(this);
    }

    // Only later showings start a load from here, and the returned task is not awaited.
    if (!firstTime && !this.disposed)
      this.LoadAsync();
  }

  public void OnHidden()
  {
    this.leaveRegistration?.Dispose();
    this.leaveRegistration = null;
  }

  public async Task LoadAsync(CancellationToken cancellationToken = default)
  {
    if (this.disposed)
      return;

    // Claims a fresh generation before any await, so later checks can tell whether a newer load or
    // a dispose has happened since.
    int mine = ++this.generation;
    try
    {
      UserActor actor = this.services.Actors.BeginActionAs();
      DateOnly today = this.services.Today();
      // Covers the first of the current month through today, so the 17th of a month gives the 1st
      // through the 17th.
      DateRange month = new(new DateOnly(today.Year, today.Month, 1), today);
      // Started before the list call and awaited after it, so both reads overlap;
      // `CoordinatorNotice` reads the standing this refreshes.
      Task standingRead = this.services.RefreshStandingAsync(cancellationToken);
      // `Task.Run` moves the invocation off the calling thread, and `ConfigureAwait(true)` resumes
      // on the captured context before fields and notifications are touched.
      GuardedOutcome<TransferList> outcome = await Task
        .Run(() => this.services.List.InvokeAsync(actor, month, cancellationToken), cancellationToken)
        .ConfigureAwait(true);
      await standingRead.ConfigureAwait(true);
      // A stale or disposed load stops here without touching any state.
      if (this.disposed || mine != this.generation)
        return;

      // A result is used only when the verdict is `Executed` and the result is non-null; any other
      // outcome clears the list and sets a refusal, with its own text for `LicenceLocked`.
      if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { } result)
      {
        this.refusal = string.Empty;
        this.failure = string.Empty;
        this.loaded = result;
      }
      else
      {
        this.loaded = null;
        this.failure = string.Empty;
        this.refusal = outcome.Verdict == GuardVerdict.LicenceLocked
          ? this.services.Localiser.Text(AccessStringKeys.LockedBackOffice)
          : this.services.Localiser.Text(MoneyTransferStringKeys.Refused);
      }
      // Sets the field directly rather than through `PageIndex`, so the rows are not rebuilt
      // before `Refresh`; the new list may be shorter than the page the user was on.
      this.pageIndex = Math.Clamp(this.pageIndex, 0, Math.Max(0, this.PageCount - 1));
      this.Refresh();
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception caught) when (caught is not OutOfMemoryException)
    {
      // A failure keeps the previous list and refusal and only sets the failure text, and only for
      // the current generation.
      if (!this.disposed && mine == this.generation)
      {
        this.failure = this.services.Localiser.Text(MoneyTransferStringKeys.Failed);
        this.Refresh();
      }
    }
  }

  /// <summary>Ctrl+N and the toolbar button.</summary>
  public async Task BeginNewAsync()
  {
    // New transfers are blocked while the detail is open or when the form reports that it cannot
    // move money.
    if (!this.CanMove || this.Detail.IsOpen)
      return;

    // Clears the previous notice so it does not linger over a new draft.
    this.notice = string.Empty;
    await this.New.BeginAsync().ConfigureAwait(true);
    this.Refresh();
  }

  /// <summary>Escape: the question before leaving, the void cancel, the closing of
  /// the form with its unsaved rule, leaving the detail — whichever surface is
  /// open first.</summary>
  public bool Escape()
  {
    // Escape closes the topmost surface first and returns false when none is open, leaving the key
    // unhandled.
    if (this.LeaveQuestion.IsOpen)
    {
      this.LeaveQuestion.Dismiss();
      return true;
    }

    if (this.Detail.IsVoidOpen)
    {
      this.Detail.KeepTransfer();
      return true;
    }

    if (this.New.IsOpen)
    {
      this.RequestCloseNew();
      return true;
    }

    if (this.Detail.IsOpen)
    {
      this.Detail.Close();
      return true;
    }

    return false;
  }

  public void Dispose()
  {
    // Marking the view model disposed and bumping the generation makes any load still in flight
    // discard its result.
    this.disposed = true;
    this.generation++;
    this.leaveRegistration?.Dispose();
    this.leaveRegistration = null;
    this.New.Moved -= this.OnMoved;
    this.New.PropertyChanged -= this.OnChildChanged;
    this.Detail.Voided -= this.OnVoided;
    this.Detail.PropertyChanged -= this.OnChildChanged;
  }

  protected override void Resolve()
  {
    ILocaliser localiser = this.services.Localiser;
    IValueFormatter format = this.services.Formatter;
    this.Words = MoneyTransferStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));

    this.TableChrome = TableChromeText.From(localiser, format);
    this.EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
    this.NewKey = this.PageKeys.Label(SalesCommand.PageNew);
    this.New.RefreshKeys();
    this.Tiles = this.TilesOf();
    // Rows are rebuilt before `EmptyText`, which tests `Rows.Count`.
    this.RebuildRows();
    this.Caption = localiser.Plural(MoneyTransferStringKeys.TableCaption, this.TotalRows, new Dictionary<string, string>
    {
      ["count"] = format.Count(this.TotalRows)
    });
    // The empty text is suppressed under a refusal, because `ShowsList` hides the list then.
    this.EmptyText = this.Rows.Count == 0 && !this.IsRefused ? localiser.Text(MoneyTransferStringKeys.Empty) : string.Empty;
    this.TruncatedText = this.loaded is { Truncated: true }
      ? localiser.Text(MoneyTransferStringKeys.Truncated, new Dictionary<string, string> { ["count"] = format.Count(this.loaded.Rows.Count) })
      : string.Empty;
  }

  // Two summations, same list as the table underneath.
  private IReadOnlyList<SummaryTileItem> TilesOf()
  {
    // Without a loaded list there are no tiles, so `HasTiles` is false.
    if (this.loaded is not { } page)
      return [];

    ILocaliser localiser = this.services.Localiser;
    IValueFormatter format = this.services.Formatter;
    // Both tiles total the whole loaded list rather than the visible page; the first counts
    // transfers and the second counts transfers that carry a fee.
    return new[]
    {
      new SummaryTileItem(
        "moved",
        localiser.Text(MoneyTransferStringKeys.TileMovedLabel),
        format.AmountPlain(page.Totals.Moved),
        localiser.Plural(MoneyTransferStringKeys.TileMovedLine, page.Totals.Count, new Dictionary<string, string>
        {
          ["count"] = format.Count(page.Totals.Count)
        }),
        StatTone.Neutral, this.Affix.Text, this.Affix.Before, false),
      new SummaryTileItem(
        "fees",
        localiser.Text(MoneyTransferStringKeys.TileFeesLabel),
        format.AmountPlain(page.Totals.Fees),
        localiser.Plural(MoneyTransferStringKeys.TileFeesLine, page.Totals.FeeCount, new Dictionary<string, string>
        {
          ["count"] = format.Count(page.Totals.FeeCount)
        }),
        StatTone.Neutral, this.Affix.Text, this.Affix.Before, false)
    };
  }

  private void RebuildRows()
  {
    if (this.loaded is not { } page)
    {
      this.Rows.ReplaceAll([]);
      return;
    }

    // Sorts newest first on every rebuild and then slices the page, so page index 2 skips 24 rows
    // and takes the next 12.
    this.Rows.ReplaceAll(page.Rows
      .OrderByDescending(each => each.OccurredAt)
      .Skip(this.pageIndex * PageSize)
      .Take(PageSize)
      .Select(this.RowOf));
  }

  /// <summary>Reversal and void read the reason in the Note column; a card settlement
  /// with the cashier typing nothing reads the settlement day here, so the row is
  /// clear without its own detail.</summary>
  private string NoteOf(TransferRecord row)
    => row.Note.Length == 0 && row.CardSettlementDay is { } day
      ? this.services.Localiser.Text(MoneyCardSettlementStringKeys.RowTitle, new Dictionary<string, string>
      {
        ["day"] = this.services.Formatter.BusinessDate(day)
      })
      : row.Note;

  private TransferRowViewModel RowOf(TransferRecord row)
  {
    ILocaliser localiser = this.services.Localiser;
    IValueFormatter format = this.services.Formatter;
    return new TransferRowViewModel(
      row.Uid,
      row.DocumentNumber,
      format.DateAndTime(row.OccurredAt),
      row.FromAccountName,
      row.ToAccountName,
      row.IsReversal ? row.VoidReason : this.NoteOf(row),
      row.ActorName,
      row.Fee.IsZero ? localiser.Text(MoneyTransferStringKeys.FeeNone) : format.AmountPlain(row.Fee),
      format.AmountPlain(row.Amount),
      row.IsReversal ? localiser.Text(MoneyTransferStringKeys.PillReversal) : row.IsVoided ? localiser.Text(MoneyTransferStringKeys.PillVoided) : string.Empty,
      row.IsReversal || row.IsVoided);
  }

  private void OnMoved(object? sender, MovedMoney moved)
  {
    IValueFormatter format = this.services.Formatter;
    this.Say(this.services.Localiser.Text(MoneyTransferStringKeys.NoticeMoved, new Dictionary<string, string>
    {
      ["amount"] = format.Amount(moved.Amount),
      ["from"] = moved.From,
      ["to"] = moved.To,
      ["number"] = moved.Number
    }));
    // Returns to the first page before reloading; the reload is not awaited.
    this.pageIndex = 0;
    this.Refresh();
    this.LoadAsync();
  }

  /// <summary>
  /// Opens one transfer of the loaded list in the detail pane; a transfer no longer in the list opens
  /// nothing.
  /// </summary>
  public async Task OpenTransferAsync(Guid uid, CancellationToken cancellationToken = default)
  {
    // Opens nothing when no list is loaded or the uid is not in it.
    if (this.loaded?.Rows.FirstOrDefault(row => row.Uid == uid) is not { } record)
      return;
    await this.Detail.OpenAsync(record, cancellationToken).ConfigureAwait(true);
    this.Refresh();
  }

  /// <summary>
  /// This is an async void event handler, so exceptions are caught inside it; the uid and number
  /// are captured first so the freshly loaded copy of the same transfer can be reopened afterwards.
  /// </summary>
  private async void OnVoided(object? sender, string voidNumber)
  {
    Guid shown = this.Detail.TransferUid;
    string voided = this.Detail.Number;
    try
    {
      await this.LoadAsync().ConfigureAwait(true);
      if (shown != Guid.Empty)
        await this.OpenTransferAsync(shown).ConfigureAwait(true);
    }
    catch (Exception caught) when (caught is not OutOfMemoryException)
    {
      // On failure the voided notice is still said below.
      this.failure = this.services.Localiser.Text(MoneyTransferStringKeys.Failed);
    }
    this.Say(this.services.Localiser.Text(MoneyTransferStringKeys.NoticeVoided, new Dictionary<string, string>
    {
      ["number"] = voided
    }));
    this.Refresh();
  }

  private void OnChildChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    // An empty property name means every property changed, so it is treated as relevant too.
    if (e.PropertyName is nameof(NewTransferViewModel.IsOpen) or nameof(TransferDetailViewModel.IsVoidOpen) or "")
    {
      this.Notify(nameof(this.IsAnyDialogOpen));
      this.Notify(nameof(this.IsNewShown));
      this.Notify(nameof(this.DialogPlacement));
      this.Notify(nameof(this.DialogWidth));
      this.Notify(nameof(this.DialogAccessibleName));
      this.Notify(nameof(this.IsDetail));
      this.Notify(nameof(this.IsList));
    }
  }
}
