namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Inventory;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

/// <summary>
/// One line of the paste box, reviewed on Enter.
/// <list type="bullet">
/// <item><description><see cref="DevicePasteState.Ready"/>: the line is usable, saved as it reads.</description></item>
/// <item><description><see cref="DevicePasteState.Decide"/>: the number is sold; receiving it again is the user's deliberate call.</description></item>
/// <item><description><see cref="DevicePasteState.Fix"/>: the line cannot be saved as written, and says why.</description></item>
/// </list>
/// </summary>
[EditionFeature(Feature.Stock)]
public sealed class DevicePasteLine : INotifyPropertyChanged
{
    private DevicePasteState state;
    private string reason = string.Empty;
    private Guid? readmitUid;
    private Guid? readmitProductUid;

    internal DevicePasteLine(int number, string text, IReadOnlyList<DeviceCode> codes)
    {
        Number = number;
        Text = text;
        Codes = codes;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Where the line came from, counted from one.
    /// </summary>
    public int Number { get; }

    /// <summary>
    /// The line as written in the box.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// The numbers it held, in the order written.
    /// </summary>
    public IReadOnlyList<DeviceCode> Codes { get; }

    /// <summary>
    /// Gets or sets whether the serial is also what the seller wrote as the IMEI, already typed a second time
    /// the way a phone's box prints it.
    /// </summary>
    internal bool SerialIsAlsoImei { get; set; }

    /// <summary>
    /// Gets how the line stands.
    /// </summary>
    public DevicePasteState State => state;

    /// <summary>
    /// Gets whether the line can be saved as written.
    /// </summary>
    public bool IsReady => state == DevicePasteState.Ready;

    /// <summary>
    /// Gets whether the user must decide before the add.
    /// </summary>
    public bool NeedsDecision => state == DevicePasteState.Decide;

    /// <summary>
    /// Gets the plain-language reason the line needs the user's answer, empty for a ready line.
    /// </summary>
    public string Reason => reason;

    /// <summary>
    /// Gets how the line stood.
    /// </summary>
    internal DeviceCodeVerdict? Verdict { get; private set; }

    /// <summary>
    /// Gets the serial to receive it again, set by one confirmation.
    /// </summary>
    internal Guid? ReadmitUid => readmitUid;

    /// <summary>
    /// Gets the product that serial belongs to.
    /// </summary>
    internal Guid? ReadmitProductUid => readmitProductUid;

    /// <summary>
    /// Gets the actual code and the point that blocks it as the paste line's accessible name, so a
    /// one-line row that cannot show both in full still says what is wrong.
    /// </summary>
    public string AccessibleName
        => string.IsNullOrEmpty(reason) ? Text : Text + ". " + reason;

    /// <summary>
    /// Replaces state, reason and verdict together, so a line once marked Fix loses its old reason
    /// when it is set Ready. The empty property name tells bindings that every property may have
    /// changed, which covers IsReady, NeedsDecision, Reason and AccessibleName at once.
    /// </summary>
    internal void Set(DevicePasteState next, string why, DeviceCodeVerdict? verdict = null)
    {
        state = next;
        reason = why;
        Verdict = verdict;
        Notify(string.Empty);
    }

    /// <summary>
    /// The readmit serial and product are only ever set here and never cleared, so a later Set call
    /// changes the state but leaves the line still pointing at the serial chosen for receiving
    /// again.
    /// </summary>
    internal void ReceiveAgain(Guid serialUid, Guid productUid, string why)
    {
        this.readmitUid = serialUid;
        this.readmitProductUid = productUid;
        Set(DevicePasteState.Ready, why);
    }

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The everyday way to receive phones: one number a line, in the order the box lists them, reviewed on
/// Enter, and whatever reads as it should can then be added.
/// </summary>
[EditionFeature(Feature.Stock)]
public sealed class DevicePasteViewModel : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly DeviceGroupViewModel group;
    private readonly Func<DevicePasteViewModel, Task> judge;
    private readonly Action<DevicePasteViewModel> accepted;
    private string text = string.Empty;
    private string summary = string.Empty;

    internal DevicePasteViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        DeviceGroupViewModel group,
        Func<DevicePasteViewModel, Task> judge,
        Action<DevicePasteViewModel> accepted)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        this.group = group;
        this.judge = judge;
        this.accepted = accepted;
        BoxRule = new ListRule(InputRules.DeviceCodeList(), 500);
        Resolve();
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The device group the pasted codes are added to.</summary>
    public DeviceGroupViewModel Group => group;

    /// <summary>
    /// Gets the rule the numbers are held to as they are written.
    /// </summary>
    public IInputRule BoxRule { get; }

    /// <summary>
    /// Gets or sets the numbers, as many as read, in the order the seller wrote them.
    /// </summary>
    public string Text
    {
        get => text;
        set
        {
            var next = value ?? string.Empty;
            if (!string.Equals(text, next, StringComparison.Ordinal))
            {
                text = next;
                Notify(nameof(Text));
            }
        }
    }

    /// <summary>
    /// Gets the numbers to review, one a line, in the order entered.
    /// </summary>
    public ObservableCollection<DevicePasteLine> Lines { get; } = [];

    /// <summary>
    /// Gets whether there is anything to review.
    /// </summary>
    public bool HasLines => Lines.Count > 0;

    /// <summary>
    /// Gets how many lines read as they should and would be added.
    /// </summary>
    public int ReadyCount => Lines.Count(static line => line.IsReady);

    /// <summary>
    /// Gets how many need the user's decision.
    /// </summary>
    public int DecideCount => Lines.Count(static line => line.NeedsDecision);

    /// <summary>
    /// Gets how many cannot be saved as written.
    /// </summary>
    public int FixCount => Lines.Count(static line => line.State == DevicePasteState.Fix);

    /// <summary>
    /// Gets the running summary, or no text before the first Enter.
    /// </summary>
    public string Summary => summary;

    /// <summary>
    /// Gets whether the Add button is enabled.
    /// </summary>
    public bool CanAdd => ReadyCount > 0;

    /// <summary>
    /// Gets the guidance before the first check.
    /// </summary>
    public string Help { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the check button label.
    /// </summary>
    public string CheckLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the add button label.
    /// </summary>
    public string AddLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the placeholder shown in the box.
    /// </summary>
    public string Placeholder { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the automation name given to the box.
    /// </summary>
    public string BoxName { get; private set; } = string.Empty;

    internal void Resolve()
    {
        Help = localiser.Text(AddDevicesStringKeys.PasteHelp);
        CheckLabel = localiser.Text(AddDevicesStringKeys.PasteCheck);
        Placeholder = localiser.Text(SerialPageStringKeys.PastePlaceholder);
        BoxName = localiser.Text(AddDevicesStringKeys.PasteBoxName);
        Recount();
    }

    /// <summary>
    /// Reviews the box, one line at a time, and has the lines judged.
    /// </summary>
    /// <returns>A task that completes once the lines are reviewed.</returns>
    public async Task CheckAsync()
    {
        Parse();
        // ConfigureAwait(true) resumes on the captured context, so Recount and the notifications
        // it raises run where the bound view can take them. The judge may change line states, and
        // Recount runs after it so the counts and summary include those changes.
        await judge(this).ConfigureAwait(true);
        Recount();
    }

    /// <summary>
    /// Hands the reviewed box on so the lines that read as they should are added; the rest stay here
    /// to be fixed.
    /// </summary>
    public void AddReady()
        => accepted(this);

    /// <summary>
    /// Removes the lines that were added from the box, keeping the rest in their order.
    /// </summary>
    internal void TakeReady()
    {
        // Walks backwards so that RemoveAt does not shift the indexes still to be visited. Going
        // forwards would skip the line right after each removed one.
        for (var index = Lines.Count - 1; index >= 0; index--)
        {
            if (Lines[index].IsReady)
            {
                Lines.RemoveAt(index);
            }
        }

        // The box text is rebuilt from the kept lines only. Blank lines and trailing commas that
        // Parse already trimmed are not restored, so a later check renumbers the lines from one.
        text = string.Join("\n", Lines.Select(static line => line.Text));
        Notify(nameof(Text));
        Recount();
    }

    internal void Reset()
    {
        // This writes the field directly rather than going through the Text setter, so the
        // notification fires even when the text was already empty.
        text = string.Empty;
        Lines.Clear();
        Notify(nameof(Text));
        Recount();
    }

    internal void Recount()
    {
        // The summary stays empty until there is at least one line, which keeps it blank before
        // the first check. The add label is still refreshed even then, so it reads with a count of
        // zero.
        summary = Lines.Count == 0
            ? string.Empty
            : localiser.Text(AddDevicesStringKeys.PasteSummary, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ready"] = formatter.Count(ReadyCount),
                ["decide"] = formatter.Count(DecideCount),
                ["fix"] = formatter.Count(FixCount),
            });
        AddLabel = localiser.Plural(AddDevicesStringKeys.PasteAdd, ReadyCount, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(ReadyCount),
        });
        // The empty name refreshes every binding, including the label properties that Resolve sets
        // without notifying.
        Notify(string.Empty);
    }

    private void Parse()
    {
        // Every check starts from nothing, so states set by an earlier judge or a readmit
        // confirmation are dropped. Each check judges the current text afresh.
        Lines.Clear();

        // Where each number we have already read came from, so a number written twice is said as such.
        var first = new Dictionary<string, int>(StringComparer.Ordinal);
        var number = 0;
        foreach (var raw in text.Split('\n'))
        {
            // Surrounding spaces and trailing commas are removed, so "123, " and "123" read as the
            // same line. A line left empty is skipped without taking a number, so Number counts
            // only non-blank lines: with blank, A, blank, B, the line B is 2.
            var line = raw.Trim().TrimEnd(',').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            number++;
            var parsed = DeviceCodes.ParseMixed(line, true);
            var paste = new DevicePasteLine(number, line, parsed.Codes) { SerialIsAlsoImei = parsed.FirstCodeRepeated };
            Lines.Add(paste);
            // Only the first problem is reported, and a line with a problem never reaches the
            // duplicate check or the missing-second-number check.
            if (parsed.Problems.Count > 0)
            {
                paste.Set(DevicePasteState.Fix, localiser.Text(SerialRefusals.CodeProblemKey(parsed.Problems[0].Problem)));
                continue;
            }

            if (parsed.Codes.Count == 0)
            {
                paste.Set(DevicePasteState.Fix, localiser.Text(SerialPageStringKeys.LineNoNumber));
                continue;
            }

            // The earlier line is stored as an invariant string so that null can mean "not seen"
            // inside FirstOrDefault. It is parsed back before it is shown. Only the first repeated
            // code in the line is reported.
            var againstEarlier = parsed.Codes
                .Select(code => first.TryGetValue(code.Code, out var value)
                    ? value.ToString(CultureInfo.InvariantCulture)
                    : null)
                .FirstOrDefault(static found => found is not null);
            if (againstEarlier is not null)
            {
                paste.Set(DevicePasteState.Fix, localiser.Text(AddDevicesStringKeys.LineTwice, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["line"] = formatter.Count(int.Parse(againstEarlier, CultureInfo.InvariantCulture)),
                }));
                continue;
            }

            // Codes are recorded only for lines that passed the checks above. A line with a
            // problem, or one that repeats an earlier line, leaves no mark, so a later copy of its
            // codes is not reported against it.
            foreach (var code in parsed.Codes)
            {
                first[code.Code] = number;
            }

            // When the second number must be an IMEI, a serial that already serves as the IMEI
            // counts as the second number. That covers a code written twice, or a first code
            // accepted by IsImeiAsSerial. A MAC never has this exemption.
            var imeiTakingTheSerial = group.SecondKind == DeviceCodeKind.Imei
                && (parsed.FirstCodeRepeated || DeviceCodes.IsImeiAsSerial(parsed.Codes[0].Code));
            // A line is flagged only if it holds fewer than two codes. It is not marked Ready
            // here, so whatever state it ends in is left to the judge.
            if (group.NeedsSecond && parsed.Codes.Count < 2 && !imeiTakingTheSerial)
            {
                paste.Set(
                    DevicePasteState.Fix,
                    localiser.Text(group.SecondKind == DeviceCodeKind.MacAddress
                        ? AddDevicesStringKeys.StatusNeedsMac
                        : AddDevicesStringKeys.StatusNeedsImei));
            }
        }

        Notify(string.Empty);
    }

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
