using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The verdict the holder layer gives one pasted code: whether the code
/// files right now, or why it does not.
/// </summary>
public readonly record struct PasteVerdict(bool IsReady, string Reason)
{
    /// <summary>
    /// Ready carries an empty reason; Check swaps in the localised ready sentence instead.
    /// </summary>
    public static PasteVerdict Ready { get; } = new(true, string.Empty);

    public static PasteVerdict Refused(string reason) => new(false, reason);
}

/// <summary>
/// One line of the paste list as the page shows it: the line number,
/// the code as typed, ready or wrong, and the sentence that names the
/// problem; all of them make up the line's accessible name.
/// </summary>
public sealed record PasteLine(string Number, string Value, bool IsReady, string Reason)
{
    public string AccessibleName => $"{Number}, {Value}, {Reason}";
}

/// <summary>
/// One freehand list of codes: the box keeps what is typed, and the
/// holder layer is asked, on each check, which of the typed lines file
/// right now.
/// </summary>
public sealed class PasteListViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IInputRule rule;
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<PasteVerdict>> judge;
    private readonly Action<IReadOnlyList<string>> accept;
    private string text = string.Empty;
    private string summary = string.Empty;
    private string acceptLabel = string.Empty;

    /// <param name="judge">
    /// Asks the scope holder; one verdict comes back for each distinct
    /// sanitised line, in the order asked.
    /// </param>
    /// <param name="accept">Receives the ready lines, each exactly once.</param>
    public PasteListViewModel(
        ILocaliser localiser,
        IInputRule rule,
        Func<IReadOnlyList<string>, IReadOnlyList<PasteVerdict>> judge,
        Action<IReadOnlyList<string>> accept)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(judge);
        ArgumentNullException.ThrowIfNull(accept);
        this.localiser = localiser;
        this.rule = rule;
        this.judge = judge;
        this.accept = accept;
        // The box itself allows up to 500 characters under the same rule as each line.
        BoxRule = new ListRule(rule, 500);
        Resolve();
    }

    public string Text
    {
        get => text;
        set
        {
            var sanitised = value ?? string.Empty;
            // Null is stored as empty; an equal value raises no notice.
            if (sanitised == text)
            {
                return;
            }

            text = sanitised;
            Notify(nameof(Text));
        }
    }

    public ObservableCollection<PasteLine> Lines { get; } = [];

    public string CheckLabel { get; private set; } = string.Empty;

    public int ReadyCount => Lines.Count(line => line.IsReady);

    public int WrongCount => Lines.Count(line => !line.IsReady);

    public bool HasLines => Lines.Count > 0;

    public bool CanAccept => ReadyCount > 0;

    public string Summary => summary;

    public string AcceptLabel => acceptLabel;

    public IInputRule BoxRule { get; }

    /// <summary>Asks the holder about the list as typed, once.</summary>
    public void Check()
    {
        Lines.Clear();
        var entries = new List<(int Number, string Value, string? Issue)>();
        // Ordinal, so codes differing only in case are separate entries.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var number = 0;
        // CRLF is folded first so a pasted Windows list does not leave a stray carriage return on
        // each line; line numbers count blank lines too, matching the box as typed.
        foreach (var line in Text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            number++;
            // Blank lines after cleaning are skipped but still consume a number, so 'a, blank, b'
            // shows b as line 3.
            var clean = rule.Normalise(rule.SanitisePaste(line)).Trim();
            if (clean.Length == 0)
            {
                continue;
            }

            string? issue = null;
            var verdict = rule.Validate(clean);
            // An invalid line never enters the seen set, so a later valid copy of it is not marked
            // as repeated.
            if (verdict.Blocks)
            {
                issue = InputMessages.Text(localiser, verdict) ?? string.Empty;
            }
            else if (!seen.Add(clean))
            {
                issue = localiser.Text(StockStringKeys.PasteLineRepeated);
            }

            entries.Add((number, clean, issue));
        }

        var unique = entries.Where(entry => entry.Issue is null).Select(entry => entry.Value).ToArray();
        // The judge is not called when nothing passed, so an all-blank or all-invalid list never
        // queries the holder.
        var verdicts = unique.Length > 0 ? judge(unique) : [];
        // Verdicts are matched purely by position, so a count mismatch would misattribute reasons;
        // failing loudly is preferred.
        if (verdicts.Count != unique.Length)
        {
            throw new InvalidOperationException(
                $"The page answered {verdicts.Count} verdicts for {unique.Length} lines; one each, in order.");
        }

        var ready = localiser.Text(StockStringKeys.PasteLineReady);
        var index = 0;
        foreach (var entry in entries)
        {
            string reason;
            bool verdictReady;
            if (entry.Issue is not null)
            {
                reason = entry.Issue;
                verdictReady = false;
            }
            else
            {
                // Index advances only for lines with no local issue, in the same order unique was
                // built.
                var verdict = verdicts[index++];
                reason = verdict.IsReady ? ready : verdict.Reason;
                verdictReady = verdict.IsReady;
            }

            Lines.Add(new PasteLine(
                entry.Number.ToString(CultureInfo.CurrentCulture), entry.Value, verdictReady, reason));
        }

        // Labels resolve after Lines is refilled because the summary counts come from Lines.
        Resolve();
        NotifyCounts();
    }

    /// <summary>
    /// Hands the ready lines back, once each; every wrong line stays in
    /// the list, as typed, and is left for a fresh check.
    /// </summary>
    /// <returns>How many lines were handed back.</returns>
    public int Accept()
    {
        var ready = Lines.Where(line => line.IsReady).Select(line => line.Value).ToArray();
        if (ready.Length == 0)
        {
            return 0;
        }

        // Accept runs before the box is rewritten; if it throws, the list and text stay as they
        // were.
        accept(ready);
        var wrong = Lines.Where(line => !line.IsReady).ToArray();
        // Only wrong lines go back into the box, one per line; blank and repeated lines typed
        // earlier are dropped with them.
        Text = string.Join(Environment.NewLine, wrong.Select(line => line.Value));
        Lines.Clear();
        foreach (var line in wrong)
        {
            Lines.Add(line);
        }

        Resolve();
        NotifyCounts();
        return ready.Length;
    }

    protected override void Resolve()
    {
        CheckLabel = localiser.Text(StockStringKeys.PasteCheck);
        var readyText = ReadyCount.ToString(CultureInfo.CurrentCulture);
        // With no lines the summary is empty rather than 'zero ready, zero wrong'.
        summary = Lines.Count == 0
            ? string.Empty
            : localiser.Text(StockStringKeys.PasteSummary, new Dictionary<string, string>
            {
                ["ready"] = readyText,
                ["wrong"] = WrongCount.ToString(CultureInfo.CurrentCulture),
            });
        // The accept label is built even at zero ready; CanAccept is what hides or disables it.
        acceptLabel = localiser.Text(StockStringKeys.PasteAccept, new Dictionary<string, string>
        {
            ["count"] = readyText,
        });
    }

    private void NotifyCounts()
    {
        Notify(nameof(ReadyCount));
        Notify(nameof(WrongCount));
        Notify(nameof(HasLines));
        Notify(nameof(CanAccept));
        Notify(nameof(Summary));
        Notify(nameof(AcceptLabel));
        Notify(nameof(CheckLabel));
    }
}
