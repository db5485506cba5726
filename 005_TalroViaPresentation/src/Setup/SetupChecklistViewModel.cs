using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Drives the setup checklist - the open room a freshly licensed install lands in, where each
/// decision gets its own name and a line on what it means and what it leaves behind.
/// </summary>
/// <remarks>
/// <para>
/// It owns no decisions of its own: those belong to the settings areas, where a person makes
/// them with everything around, not to this page. The room is only a list of them in the order
/// they are best taken, read off the store details as they stand.
/// </para>
/// <para>
/// "Done" reads from the store details too, so a decision made somewhere around flips its row
/// the next time the page reloads, without anything being remembered twice. A decision answered
/// from the page goes through <see cref="Answer"/>, which reloads the list when it is recorded.
/// </para>
/// <para>
/// The list can arrive once the room is on screen (<see cref="Read"/> with <see cref="Apply"/>),
/// so the reading can be taken off the UI thread. <see cref="Reload"/> reads synchronously,
/// which is right for deciding a row, which comes back with an answer here in the same moment.
/// </para>
/// </remarks>
public sealed partial class SetupChecklistViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly Func<IReadOnlyList<SetupChecklistItem>> read;
    private readonly Action<SetupChecklistRow> open;
    private readonly Func<SetupChecklistRow, bool> record;
    private readonly Action? changed;
    private readonly Func<long, string> count;
    private readonly Func<bool>? clientProbe;
    /// <summary>
    /// The list is only ever swapped for a new one, never edited in place. Every count reads
    /// whichever list is current.
    /// </summary>
    private IReadOnlyList<SetupChecklistItem> items;

    /// <summary>The label on a done row's button, which opens the decision again.</summary>
    public string DoneOpenLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Creates the checklist over the small contracts it needs.
    /// </summary>
    /// <param name="localiser">Supplies the localized words.</param>
    /// <param name="read">Reads the items for this computer, in the order to take them.</param>
    /// <param name="open">Takes a person to the decision the row stands for.</param>
    /// <param name="record">
    /// Records an answer to a row; returns <see langword="false"/> when there is no answer to
    /// make, so a click where nothing applies leaves the page exactly as it was rather than
    /// redrawing itself unchanged.
    /// </param>
    /// <param name="changed">Runs after a decision, so the host repaints the sidebar's count.</param>
    /// <param name="count">
    /// Formats a number for the progress line. Given <c>null</c>, it falls back to the current
    /// culture's formatting.
    /// </param>
    /// <param name="isClientComputer">
    /// Whether this computer keeps no till database of its own when the page is built. Defaults to
    /// <see langword="false"/>.
    /// </param>
    /// <param name="loadsLater">
    /// True lists nothing until the host calls <see cref="Apply"/> - the page is on screen first,
    /// and the list lands on it a moment later.
    /// </param>
    /// <param name="clientProbe">
    /// A fresh answer to the same question, asked off the UI thread; absent, the page's current
    /// answer is kept.
    /// </param>
    public SetupChecklistViewModel(
        ILocaliser localiser,
        Func<IReadOnlyList<SetupChecklistItem>> read,
        Action<SetupChecklistRow> open,
        Func<SetupChecklistRow, bool> record,
        Action? changed = null,
        Func<long, string>? count = null,
        bool isClientComputer = false,
        bool loadsLater = false,
        Func<bool>? clientProbe = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(record);
        this.localiser = localiser;
        this.read = read;
        this.open = open;
        this.record = record;
        this.changed = changed;
        // When no formatter is given, numbers use the current culture's digits and grouping. For
        // example, 1200 becomes "1,200" in en-US.
        this.count = count ?? (static value => value.ToString(CultureInfo.CurrentCulture));
        IsClientComputer = isClientComputer;
        this.clientProbe = clientProbe;
        // With loadsLater the page starts empty and waits for Apply. Otherwise read runs here, on
        // whatever thread builds the view model.
        items = loadsLater ? [] : read();

        // Every word starts empty so the properties are never null. Resolve fills them straight
        // after.
        Title = AllDoneLine = Figure = ProgressLine =
            LeftPill = DoneHeading = DoneTail = ClientNote = string.Empty;
        ToDoHeading = DoneHeading = string.Empty;
        Rows = [];
        ToDo = [];
        Done = [];

        // Resolve runs here so the words, rows and counts are in place before the page first
        // binds. On an empty loadsLater list this gives a "0 of 0" figure and no rows.
        Resolve();
    }

    /// <summary>The page title, read through the interface words once.</summary>
    public string Title { get; private set; }

    /// <summary>The line the page gives way to when every row is settled.</summary>
    public string AllDoneLine { get; private set; }

    /// <summary>The count figure beside the bar - "done of total", or the total once every row is settled.</summary>
    public string Figure { get; private set; }

    /// <summary>The line under the bar: what is left, or the closing sentence once every row is settled.</summary>
    public string ProgressLine { get; private set; }

    /// <summary>The short label beside the count: "N left", empty once every row is settled.</summary>
    public string LeftPill { get; private set; }

    /// <summary>
    /// How much of the checklist is settled, between 0 and 1. Empty, it is <c>0</c>: the bar
    /// shows nothing until the list is read.
    /// </summary>
    public double Fraction => items.Count == 0
        ? 0
        : items.Count(item => item.Done) / (double)items.Count;

    /// <summary>The heading over the rows still to take.</summary>
    public string ToDoHeading { get; private set; }

    /// <summary>The heading over the rows already taken.</summary>
    public string DoneHeading { get; private set; }

    /// <summary>The note on a done row that can still be chosen again.</summary>
    public string DoneTail { get; private set; }

    /// <summary>The lede's note for a client computer; empty otherwise.</summary>
    public string ClientNote { get; private set; }

    /// <summary>Whether this computer keeps no till database of its own.</summary>
    public bool IsClientComputer { get; private set; }

    /// <summary>Whether the client note is shown: only on a client, and only when there are rows.</summary>
    public bool ShowsClientNote => IsClientComputer && ShowsRows;

    /// <summary>The whole list in order, which is what the count, the bar and every shortcut are worked out from.</summary>
    public IReadOnlyList<SetupChecklistLine> Rows { get; private set; }

    /// <summary>The rows still to take, in order.</summary>
    public IReadOnlyList<SetupChecklistLine> ToDo { get; private set; }

    /// <summary>The rows already taken, in order, which is how a decision can be seen and changed again.</summary>
    public IReadOnlyList<SetupChecklistLine> Done { get; private set; }

    /// <summary>Hides the whole block when there are no items for this computer, so the page never shows an empty box.</summary>
    public bool ShowsRows => Rows.Count > 0;

    /// <summary>Hides the to-do box once nothing is left to take.</summary>
    public bool ShowsToDo => ToDo.Count > 0;

    /// <summary>Hides the done box until something has been taken.</summary>
    public bool ShowsDone => Done.Count > 0;

    /// <summary>The rows still to take, which is what the count and the pill read.</summary>
    public int LeftToDo => items.Count(item => !item.Done);

    /// <summary>Holds the closing sentence back until the page is read.</summary>
    public bool ShowsAllDone => items.Count > 0 && LeftToDo == 0;

    /// <summary>Holds the count line back once every row is taken, when the sentence already says so.</summary>
    public bool ShowsLeft => LeftToDo > 0;

    /// <summary>
    /// Takes a person to what a row stands for.
    /// </summary>
    /// <param name="row">The row that was opened.</param>
    public void Open(SetupChecklistRow row) => open(row);

    /// <summary>
    /// One item in words: its label, why, what Open opens and the done line from the review words;
    /// the first-run rows (products, printer, payment methods, staff) carry their Ready-page names.
    /// </summary>
    private SetupChecklistLine LineOf(SetupChecklistItem item)
    {
        string state = localiser.Text(item.Done ? AccessFinishingStringKeys.ReadyChecklistDone : AccessFinishingStringKeys.ReadyChecklistToDo);
        if (SetupChecklistReviewWords.For(item.Row) is not { } words)
        {
            ResourceKey label = item.Row switch
            {
                SetupChecklistRow.Printer => AccessFinishingStringKeys.ReadyChecklistPrinter,
                SetupChecklistRow.PaymentMethods => AccessFinishingStringKeys.ReadyChecklistPaymentMethods,
                SetupChecklistRow.Staff => AccessFinishingStringKeys.ReadyChecklistStaff,
                _ => AccessFinishingStringKeys.ReadyNextProducts,
            };
            return new SetupChecklistLine(item.Row, localiser.Text(label), state, item.Done, string.Empty, false)
            {
                ActionLabel = DoneOpenLabel,
            };
        }

        return new SetupChecklistLine(
            item.Row,
            localiser.Text(words.Label),
            state,
            item.Done,
            words.Choice is { } choice ? localiser.Text(choice) : string.Empty,
            words.Choice is not null && !item.Done)
        {
            Glyph = words.Glyph,
            Why = localiser.Text(words.Why),
            Opens = localiser.Text(words.Opens),
            ActionLabel = localiser.Text(words.Action),
            DoneLine = localiser.Text(item.ByAnswer && words.DoneChoice is { } answered ? answered : words.Done),
        };
    }

    /// <summary>
    /// Takes an answer to a decision, then reloads. False is passed up unchanged - a click
    /// where there is nothing to answer leaves every counter as it was.
    /// </summary>
    /// <param name="row">The decision to answer.</param>
    public bool Answer(SetupChecklistRow row)
    {
        // When record has nothing to record, nothing is reread and changed never fires. The
        // sidebar count is left alone.
        if (!record(row))
        {
            return false;
        }

        // Reload rereads the list and then fires changed, so the sidebar repaints only after a
        // recorded answer.
        Reload();
        return true;
    }

    /// <summary>
    /// Reads the list - off the UI thread when the host wants it to. The client question is asked
    /// fresh when a probe was given, since the answer taken with the list may have gone stale.
    /// </summary>
    public SetupChecklistReading Read() => new(read(), clientProbe?.Invoke() ?? IsClientComputer);

    /// <summary>Shows a read of the list, then refreshes so every counter on it stays true.</summary>
    /// <param name="reading">What <see cref="Read"/> found.</param>
    public void Apply(SetupChecklistReading reading)
    {
        items = reading.Items;
        // The client answer is taken from the reading before Refresh. Anything refreshed then sees
        // this reading's answer, not the one the page was built with.
        IsClientComputer = reading.IsClientComputer;
        Refresh();
    }

    /// <summary>Reads the list again and repoints it - after a decision, which may change another row's words and must redraw the sidebar's count.</summary>
    public void Reload()
    {
        // This read runs synchronously on the caller's thread, unlike Read, which the host can
        // move off the UI thread.
        items = read();

        Refresh();
        changed?.Invoke();
    }

    /// <summary>Reads the page's words and the words the rows are built from, then counts and lines the list.</summary>
    protected override void Resolve()
    {
        Title = localiser.Text(SetupChecklistStringKeys.Title);
        AllDoneLine = localiser.Text(SetupChecklistStringKeys.AllDone);
        ToDoHeading = localiser.Text(AccessFinishingStringKeys.ReadyChecklistToDo);
        DoneHeading = localiser.Text(AccessFinishingStringKeys.ReadyChecklistDone);
        DoneTail = localiser.Text(SetupChecklistStringKeys.DoneTail);
        DoneOpenLabel = localiser.Text(SetupChecklistStringKeys.DoneOpen);
        ClientNote = IsClientComputer
            ? localiser.Text(SetupChecklistStringKeys.ClientNote)
            : string.Empty;

        Rows = [.. items.Select(LineOf)];
        ToDo = [.. Rows.Where(line => !line.IsDone)];
        Done = [.. Rows.Where(line => line.IsDone)];

        // Only the not-done items are counted; done is the rest. For example, 7 items with 3 left
        // gives done 4, shown as "4 of 7".
        var total = items.Count;
        var done = total - LeftToDo;

        // ShowsAllDone needs at least one item. An empty list therefore takes the "done of total"
        // form with 0 and 0, not the all-done figure.
        Figure = ShowsAllDone
            ? localiser.Text(SetupChecklistStringKeys.ProgressAll, Numbers(("total", total)))
            : localiser.Text(SetupChecklistStringKeys.Progress, Numbers(("done", done), ("total", total)));
        // The middle branch, with nothing left but not all done, is reached only when the list is
        // empty, and it leaves the line blank. With rows left, the client computer gets its own
        // wording of the count, pluralised on LeftToDo.
        ProgressLine = ShowsAllDone
            ? AllDoneLine
            : LeftToDo == 0
                ? string.Empty
                : localiser.Plural(
                    IsClientComputer ? SetupChecklistStringKeys.LeftHere : SetupChecklistStringKeys.Left,
                    LeftToDo,
                    Numbers(("count", LeftToDo)));
        // The pill is blank whenever nothing is left, whether the list is finished or empty.
        LeftPill = LeftToDo == 0
            ? string.Empty
            : localiser.Text(SetupChecklistStringKeys.LeftPill, Numbers(("count", LeftToDo)));
    }

    /// <summary>
    /// Each number is formatted through count before it reaches the localiser. Keys compare
    /// ordinally, and passing the same key twice makes ToDictionary throw.
    /// </summary>
    private Dictionary<string, string> Numbers(params (string Key, int Value)[] values) =>
        values.ToDictionary(pair => pair.Key, pair => count(pair.Value), StringComparer.Ordinal);
}

/// <summary>
/// The page's own readings, produced off the UI thread.
/// </summary>
/// <param name="Items">The checklist, in the order it is best taken.</param>
/// <param name="IsClientComputer">Whether this computer keeps no till database of its own.</param>
public readonly record struct SetupChecklistReading(
    IReadOnlyList<SetupChecklistItem> Items, bool IsClientComputer);
