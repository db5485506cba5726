/*
 * Drives one return step in which the clerk scans or types a device code for a sold line and is
 * told whether it matches. Typing through Text only flags a code already sold on another line of
 * the sale, or falls back to waiting; Confirm strips the entry and compares it with the line to
 * settle Matched or Mismatch. Each state change runs Resolve, which rebuilds every localised text
 * from the current state and presented code, then ResolveThen adds the sold facts and warranty
 * cover once matched. NotifyState then raises the property notifications and StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.ReceiptReturnsOnOpgave)]
public sealed partial class ReturnDeviceStepViewModel : LocalisedViewModel, IReturnDeviceStep
{
    private readonly SaleHistoryLine line;
    private readonly DateOnly saleDay;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    private readonly DeviceFactsFormatter facts;
    /// <summary>
    /// Read on each matched resolve, so the cover verdict uses the day of resolving, not the day of
    /// construction.
    /// </summary>
    private readonly Func<DateOnly> today;
    private readonly Func<string> country;
    /// <summary>
    /// Applied to raw input before trimming, both when checking for another line's code and in
    /// Confirm.
    /// </summary>
    private readonly Func<string, string> strip;
    private readonly Action<string> observe;
    /// <summary>
    /// Looks up which other line of the sale a code was sold on; null means none.
    /// </summary>
    private readonly Func<string, SaleHistoryLine?> soldOn;
    private readonly UnitFactsCopy soldFacts;
    private readonly SoldWarranty? soldWarranty;

    /// <summary>
    /// Starts at the enum default, and the constructor does not set it, so Resolve's first run sees
    /// that default.
    /// </summary>
    private ReturnDeviceCodeState state;
    private string text = string.Empty;
    /// <summary>
    /// The code the current verdict was reached for; empty while waiting.
    /// </summary>
    private string presented = string.Empty;

    public ReturnDeviceStepViewModel(
        SaleHistoryLine line, DateOnly saleDay, ILocaliser localiser,
        IValueFormatter formatter, Func<DateOnly> today, Func<string> country,
        Func<string, string> strip, Action<string> observe, Func<string, SaleHistoryLine?>? soldOn = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(country);
        ArgumentNullException.ThrowIfNull(strip);
        ArgumentNullException.ThrowIfNull(observe);
        this.line = line;
        this.saleDay = saleDay;
        this.localiser = localiser;
        this.formatter = formatter;
        facts = new(localiser, formatter);
        this.today = today;
        this.country = country;
        this.strip = strip;
        this.observe = observe;
        // Without a lookup every code counts as belonging to no other line, so typing never flags
        // a mismatch early.
        this.soldOn = soldOn ?? (_ => null);
        soldFacts = UnitFactsCopyJson.Read(line.UnitFactsJson);
        // A warranty installed on the line wins; otherwise one is built from the sale's warranty
        // data and months, counted from the sale day.
        soldWarranty = line.InstalledWarranty
            ?? WarrantyCopy.OfSaleLine(line.WarrantyJson, line.WarrantyMonths, saleDay);
        // Runs after every field is assigned, since Resolve reads line, soldFacts and
        // soldWarranty.
        Refresh();
    }

    public Guid LineUid => line.Uid;

    public bool IsMatched => state == ReturnDeviceCodeState.Matched;

    public string PresentedCode => presented;

    public string LineNote { get; private set; } = string.Empty;
    public IInputRule Rule { get; } = InputRules.For(InputKind.DeviceCode);
    public string LabelText { get; private set; } = string.Empty;
    public string RequiredText { get; private set; } = string.Empty;
    public string PlaceholderText { get; private set; } = string.Empty;

    public string Text
    {
        get => text;
        set
        {
            var next = value ?? string.Empty;
            // An identical value returns early, so re-setting the same text raises no
            // notifications and does not call observe.
            if (string.Equals(next, text, StringComparison.Ordinal))
            {
                return;
            }
            text = next;
            observe(next);
            // A code of the unit sold on another line of the sale is said at once.
            var code = strip(next).Trim();
            // The stored text keeps its raw form here; only the stripped, trimmed copy is checked
            // and presented.
            if (code.Length > 0 && soldOn(code) is not null)
            {
                state = ReturnDeviceCodeState.Mismatch;
                presented = code;
                Resolve();
                NotifyState();
            }
            else if (state != ReturnDeviceCodeState.Waiting)
            {
                state = ReturnDeviceCodeState.Waiting;
                presented = string.Empty;
                Resolve();
                NotifyState();
            }
            Notify(nameof(Text));
        }
    }

    public bool IsWaiting => state == ReturnDeviceCodeState.Waiting;

    public bool IsMismatch => state == ReturnDeviceCodeState.Mismatch;

    /// <summary>
    /// True while waiting too, but the follow-on texts are then empty.
    /// </summary>
    public bool ShowsThen => state != ReturnDeviceCodeState.Mismatch;

    public string VerdictText { get; private set; } = string.Empty;

    public string MismatchLead { get; private set; } = string.Empty;

    public string MismatchText { get; private set; } = string.Empty;

    public string ThenLead { get; private set; } = string.Empty;

    public string ThenRest { get; private set; } = string.Empty;

    public string ThenCover { get; private set; } = string.Empty;

    public bool HasThenCover => ThenCover.Length > 0;

    /// <summary>
    /// Adds the separating space only when the lead exists, so the run never starts with a stray
    /// space.
    /// </summary>
    public string ThenLeadRun => ThenLead.Length == 0 ? string.Empty : ThenLead + " ";

    /// <summary>
    /// Likewise puts the space before the cover text only when there is cover text.
    /// </summary>
    public string ThenCoverRun => ThenCover.Length == 0 ? string.Empty : " " + ThenCover;

    public event EventHandler? StateChanged;

    public void Reset()
    {
        // Already blank and waiting: nothing to clear, so no notifications are raised.
        if (text.Length == 0
            && state == ReturnDeviceCodeState.Waiting
            && presented.Length == 0)
        {
            return;
        }
        text = string.Empty;
        presented = string.Empty;
        state = ReturnDeviceCodeState.Waiting;
        Notify(nameof(Text));
        Resolve();
        NotifyState();
    }

    public bool ClearText()
    {
        // Returns false without resetting when there is no text, letting a caller tell whether
        // anything was cleared.
        if (text.Length == 0)
        {
            return false;
        }
        Reset();
        return true;
    }

    public void Confirm()
    {
        var entered = strip(text).Trim();
        // Writes the cleaned entry back so the field shows what was compared, for example "  A12 "
        // becomes "A12".
        if (!string.Equals(entered, text, StringComparison.Ordinal))
        {
            text = entered;
            Notify(nameof(Text));
        }
        if (entered.Length == 0)
        {
            // An empty entry leaves the earlier state and verdict untouched.
            return;
        }
        var matched = ReturnSerialMatch.Matches(line, entered);
        state = matched ? ReturnDeviceCodeState.Matched : ReturnDeviceCodeState.Mismatch;
        presented = entered;
        Resolve();
        NotifyState();
    }

    internal string SoldCodes()
    {
        // With no second IMEI only the serial is named; otherwise both codes are joined by the
        // "either" text.
        var first = NameOf(line.SerialNo);
        if (line.Imei2.Length == 0)
        {
            return first;
        }
        return localiser.Text(ReturnDeviceStringKeys.CodesEither, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["first"] = first,
            ["second"] = NameOf(line.Imei2),
        });
    }

    private string NameOf(string code) => localiser.Text(
        IsImei(code) ? ReturnDeviceStringKeys.CodeImei : ReturnDeviceStringKeys.CodeSerial,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = code });

    /// <summary>
    /// A code of 14 to 16 ASCII digits is named as an IMEI; 13 digits, or any letter, is named as a
    /// serial.
    /// </summary>
    private static bool IsImei(string code) =>
        code.Length is >= 14 and <= 16 && code.All(c => c is >= '0' and <= '9');

    private void NotifyState()
    {
        Notify(nameof(IsWaiting));
        Notify(nameof(IsMismatch));
        Notify(nameof(ShowsThen));
        Notify(nameof(VerdictText));
        Notify(nameof(MismatchLead));
        Notify(nameof(MismatchText));
        Notify(nameof(IsMatched));
        // Raised after the property notifications, so listeners read settled values.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// What follows the code: the facts the unit was sold with (or the plain sentence when none were recorded), and
    /// whether today is still inside the warranty it was sold with. Nothing while the code does not match.
    /// </summary>
    private void ResolveThen()
    {
        if (state != ReturnDeviceCodeState.Matched)
        {
            ThenLead = ThenRest = ThenCover = string.Empty;
        }
        else
        {
            var lines = facts.Lines(soldFacts);
            // With no recorded facts the lead becomes the plain sentence and ThenRest is empty.
            ThenLead = localiser.Text(lines.Count > 0 ? ReturnDeviceStringKeys.ThenLead : ReturnDeviceStringKeys.ThenNone);
            ThenRest = string.Join(", ", lines);
            // The comparison is inclusive, so the warranty's last day still counts as in cover; no
            // end date means no cover text at all.
            ThenCover = soldWarranty?.LatestEnd is { } end
                ? localiser.Text(today() <= end ? ReturnDeviceStringKeys.InCover : ReturnDeviceStringKeys.OutOfCover)
                : string.Empty;
        }
        Notify(nameof(ThenLead));
        Notify(nameof(ThenRest));
        Notify(nameof(ThenCover));
        Notify(nameof(HasThenCover));
        Notify(nameof(ThenLeadRun));
        Notify(nameof(ThenCoverRun));
    }

    /// <summary>
    /// Rebuilds every text from scratch, so it is safe to call again after any state change.
    /// </summary>
    protected override void Resolve()
    {
        LabelText = localiser.Text(ReturnDeviceStringKeys.Label);
        RequiredText = localiser.Text(ReturnDeviceStringKeys.Required);
        PlaceholderText = localiser.Text(ReturnDeviceStringKeys.Placeholder);
        LineNote = localiser.Text(line.Imei2.Length > 0
            ? ReturnDeviceStringKeys.LineNoteEither
            : ReturnDeviceStringKeys.LineNote);
        VerdictText = state switch
        {
            ReturnDeviceCodeState.Matched => localiser.Text(ReturnDeviceStringKeys.Matched),
            ReturnDeviceCodeState.Mismatch => localiser.Text(ReturnDeviceStringKeys.NotMatched),
            _ => string.Empty,
        };
        // A mismatching code that another line of the sale holds names that line's product instead
        // of listing this line's codes; this also applies after Confirm.
        if (state == ReturnDeviceCodeState.Mismatch && soldOn(presented) is { } other)
        {
            MismatchLead = localiser.Text(ReturnDeviceStringKeys.OtherLine,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["scanned"] = presented, ["product"] = other.ProductName });
            MismatchText = string.Empty;
        }
        else if (state == ReturnDeviceCodeState.Mismatch)
        {
            MismatchLead = localiser.Text(ReturnDeviceStringKeys.MismatchLead,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["sold"] = SoldCodes(),
                    ["scanned"] = presented,
                });
            MismatchText = localiser.Text(ReturnDeviceStringKeys.MismatchText);
        }
        else
        {
            MismatchLead = string.Empty;
            MismatchText = string.Empty;
        }
        // Kept last so the follow-on texts see the state Resolve just read.
        ResolveThen();
    }
}
