/*
 * Turns check verdicts into states for table rows and pasted lines, and feeds device conflicts to
 * the conflict dialog one at a time. ApplyVerdict and ApplyPasteVerdict rank the verdicts for one
 * row or line. PumpConflicts drains the pending queue into the dialog. ChooseAsync and
 * ChoosePasteLineAsync apply the operator's answer. Every awaited check or read first records
 * documentVersion and drops its result if Reset or another change moved the version while it was
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceConflict;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    /// <summary>
    /// Verdicts are ranked in this order: codes of two devices refuse the row, then held, then
    /// left, then repeated in the batch, and only then completeness. For example, a row with both a
    /// Held and a RepeatedInBatch verdict shows as held.
    /// </summary>
    private void ApplyVerdict(DeviceRowViewModel row,
        IReadOnlyList<DeviceCodeVerdict> verdicts)
    {
        DeviceCodeAssessment verdict = DeviceCodeAssessment.Assess(verdicts);

        if (verdict.Form == DeviceFormStanding.TwoDevices)
        {
            row.SetResult(Localiser.Text(
                TalroVia.Presentation.Localisation.DeviceFromCustomerStringKeys.LineCodesOfTwoDevices));
            row.SetState(DeviceRowState.Refused, string.Empty, Views.StatusTone.Danger,
                verdicts.FirstOrDefault(verdict => verdict.Device is not null));
            return;
        }

        // Only the first held and the first left verdict count; later ones of the same kind are
        // ignored.
        DeviceCodeVerdict? held = verdicts
            .FirstOrDefault(verdict => verdict.Kind == DeviceCodeVerdictKind.Held);
        DeviceCodeVerdict? left = verdicts
            .FirstOrDefault(verdict => verdict.Kind == DeviceCodeVerdictKind.Left);

        if (held is not null)
        {
            row.SetState(DeviceRowState.Held,
                Localiser.Text(AddDevicesStringKeys.StatusHeld),
                Views.StatusTone.Danger, held);
        }
        else if (left?.Device is not null)
        {
            // Receiving this exact device again is not a conflict.
            if (row.ReadmitUid == left.Device.Uid)
            {
                row.SetState(DeviceRowState.ReceivedAgain,
                    Localiser.Text(AddDevicesStringKeys.StatusAgain),
                    Views.StatusTone.Info, left);
            }
            else
            {
                row.SetState(DeviceRowState.Left,
                    Localiser.Text(AddDevicesStringKeys.StatusLeft),
                    Views.StatusTone.Warn, left);
            }
        }
        else if (verdicts.Any(verdict => verdict.Kind == DeviceCodeVerdictKind.RepeatedInBatch))
        {
            row.SetState(DeviceRowState.Repeated,
                Localiser.Text(AddDevicesStringKeys.StatusTwice),
                Views.StatusTone.Danger, null);
        }
        else if (!IsComplete(row))
        {
            SetIncomplete(row);
        }
        else
        {
            SetReady(row);
        }
    }

    /// <summary>
    /// Shows at most one conflict at a time. It returns while the dialog is open. Otherwise it
    /// dequeues rows until one still needs a decision and opens the dialog for that row. The
    /// remaining rows wait until ChooseAsync calls this again.
    /// </summary>
    private void PumpConflicts()
    {
        if (conflict is null || conflict.IsOpen)
        {
            return;
        }

        while (pending.Count > 0)
        {
            DeviceRowViewModel row = pending.Dequeue();

            // A queued row may have been removed from every group since it was queued; such rows
            // are dropped.
            if (!AllGroups.Any(group => group.Rows.Contains(row)))
            {
                continue;
            }

            DeviceCodeVerdict? verdict = row.Verdict;
            if (verdict?.Device is null || !row.NeedsDecision)
            {
                continue;
            }

            // These record which row and group the open dialog belongs to.
            conflictOwner = row;
            conflictGroup = row.Group;
            conflict.Begin(new DeviceConflictHost(verdict,
                result => ChooseAsync(row, result)));
            return;
        }
    }

    /// <summary>
    /// Runs as the dialog's callback. After the choice it retotals and pumps the next queued
    /// conflict before the warranty read, so the next dialog does not wait for the read.
    /// </summary>
    private async Task ChooseAsync(DeviceRowViewModel row,
        DeviceConflictResult result)
    {
        Guid? originUid = null;

        switch (result.Choice)
        {
            case DeviceConflictChoice.RemoveLine:
                RemoveRow(row, false);
                break;
            case DeviceConflictChoice.OpenDevice:
                OpenDeviceRequested?.Invoke(this, result.Code);
                break;
            case DeviceConflictChoice.ReceiveAgain:
                DeviceCodeVerdict? verdict = row.Verdict;
                if (verdict?.Device is not null)
                {
                    // The readmit uid is what ApplyVerdict compares against the left device, so a
                    // later re-judge keeps this row as received again instead of left.
                    row.SetReadmit(verdict.Device.Uid, verdict.Device.ProductUid);
                    row.SetState(DeviceRowState.ReceivedAgain,
                        Localiser.Text(AddDevicesStringKeys.StatusAgain),
                        Views.StatusTone.Info, row.Verdict);
                    originUid = verdict.Device.Uid;
                }

                break;
        }

        Retotal();
        PumpConflicts();
        if (originUid is not null)
        {
            await PrefillWarrantyAsync(row, originUid.Value).ConfigureAwait(true);
        }
    }

    // Reads the device received again and prints its dates into the warranty
    // ends, once the operator chose to receive it again. A read that comes back
    // empty prints nothing.
    private async Task PrefillWarrantyAsync(DeviceRowViewModel row, Guid serialUid)
    {
        // Nothing to read from, or no warranty fields on this row.
        if (conflictFacts is null || !row.ShowsWarranty)
        {
            return;
        }

        // The version is captured before the await and compared afterwards.
        int mine = documentVersion;
        DateOnly today = row.Group.Today;

        IReadOnlyDictionary<string, DateOnly> prefill;
        try
        {
            // The read runs off the calling thread, and ConfigureAwait(true) resumes on the
            // captured context before the row is touched. A serial missing from the read yields an
            // empty prefill.
            prefill = await Task.Run(() =>
                conflictFacts.Read(new[] { serialUid }).TryGetValue(serialUid, out DeviceConflictFacts read)
                    ? read.PrefillOn(today)
                    : new Dictionary<string, DateOnly>()).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed read simply leaves the warranty ends blank; cancellation still propagates.
            return;
        }

        // The document may have changed while the read was out, and the line may
        // no longer be the one that asked; either way nothing is printed.
        if (mine != documentVersion || row.ReadmitUid != serialUid)
        {
            return;
        }

        row.PrefillEnds(prefill);
    }

    /// <summary>
    /// Only Unchecked lines are judged. A line sharing any code with the table is marked Fix
    /// locally. The codes of the remaining lines are sent in one check, in line order, and the
    /// verdicts are cut back per line by code count. For example, lines of 2 and 1 codes send [a,
    /// b, c]; the first line gets verdicts 0–1 and the second gets verdict 2.
    /// </summary>
    private async Task JudgePasteAsync(DevicePasteViewModel paste)
    {
        int mine = documentVersion;

        // This covers every code of every row in all groups, not just the paste's own group.
        var inTable = new HashSet<string>(
            AllGroups.SelectMany(group => group.Rows).SelectMany(row => row.Codes()).Select(code => code.Code));

        var toAsk = new List<DevicePasteLine>();
        foreach (DevicePasteLine line in paste.Lines.Where(line => line.State == DevicePasteState.Unchecked))
        {
            if (line.Codes.Any(code => inTable.Contains(code.Code)))
            {
                line.Set(DevicePasteState.Fix, Localiser.Text(AddDevicesStringKeys.LineInTable), null);
            }
            else
            {
                toAsk.Add(line);
            }
        }

        if (toAsk.Count == 0)
        {
            return;
        }

        List<DeviceCode> codes = toAsk.SelectMany(line => line.Codes).ToList();

        GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> outcome;
        try
        {
            // The actor is taken on the calling thread before the check moves off it.
            UserActor actor = actors.BeginActionAs();
            outcome = await Task.Run(() => check.InvokeAsync(actor, codes)).ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            refusal = Localiser.Text(AddDevicesStringKeys.CheckFailed);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return;
        }

        // The operator may have changed this order, or moved on to a different
        // receiving page, while the check was out: what came back is an answer
        // for a document that is no longer the one on this screen.
        if (mine != documentVersion)
        {
            return;
        }

        // Slicing relies on one verdict per sent code in the same order, so a count mismatch is
        // treated as a failed check.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null
            || outcome.Result.Count != codes.Count)
        {
            // Executed-but-unusable gets the generic text; any other guard verdict gets its
            // specific refusal.
            refusal = outcome.Verdict == GuardVerdict.Executed
                ? Localiser.Text(AddDevicesStringKeys.CheckFailed)
                : SerialRefusals.For(outcome.Verdict, Localiser, ownership);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return;
        }

        refusal = string.Empty;

        // Distinct device uids let one facts read serve every line, even when several codes hit
        // the same device.
        Guid[] conflicted = outcome.Result
            .Where(verdict => verdict.Device is not null)
            .Select(verdict => verdict.Device!.Uid).Distinct().ToArray();

        // An empty map makes every lookup miss, which yields the plain sentences.
        IReadOnlyDictionary<Guid, DeviceConflictFacts> facts = new Dictionary<Guid, DeviceConflictFacts>();
        if (conflicted.Length > 0 && conflictFacts is not null)
        {
            try
            {
                facts = await Task.Run(() => conflictFacts.Read(conflicted)).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The decide sentence falls back to none rather than failing the paste.
            }
        }

        // The position advances by each line's code count, keeping every slice aligned with the
        // codes that line sent.
        int position = 0;
        foreach (DevicePasteLine line in toAsk)
        {
            var verdicts = new List<DeviceCodeVerdict>();
            verdicts.AddRange(outcome.Result.Skip(position).Take(line.Codes.Count));
            IReadOnlyList<DeviceCodeVerdict> slice = verdicts;
            position += line.Codes.Count;
            ApplyPasteVerdict(line, slice, facts);
        }

        Notify(nameof(Explain));
    }

    /// <summary>
    /// The order is held, then left, then repeated in the batch, then ready. Held and left count
    /// only when they carry a device. The ready text counts serial-number codes: [serial, imei]
    /// gives a count of 1 and the plural form, while no serial codes gives the plain text.
    /// </summary>
    private void ApplyPasteVerdict(DevicePasteLine line, IReadOnlyList<DeviceCodeVerdict> verdicts,
        IReadOnlyDictionary<Guid, DeviceConflictFacts> facts)
    {
        DeviceCodeVerdict? held = verdicts.FirstOrDefault(verdict => verdict.Kind == DeviceCodeVerdictKind.Held);
        DeviceCodeVerdict? left = verdicts.FirstOrDefault(verdict => verdict.Kind == DeviceCodeVerdictKind.Left);

        if (held?.Device is not null)
        {
            facts.TryGetValue(held.Device.Uid, out DeviceConflictFacts? read);
            line.Set(DevicePasteState.Decide, HeldSentence(read), held);
            return;
        }

        if (left?.Device is not null)
        {
            facts.TryGetValue(left.Device.Uid, out DeviceConflictFacts? read);
            line.Set(DevicePasteState.Decide, LeftSentence(left.Device.State, read), left);
            return;
        }

        if (verdicts.Any(verdict => verdict.Kind == DeviceCodeVerdictKind.RepeatedInBatch))
        {
            line.Set(DevicePasteState.Fix, Localiser.Text(AddDevicesStringKeys.StatusTwice), null);
            return;
        }

        int ready = line.Codes.Count(code => code.Kind == DeviceCodeKind.SerialNumber);
        line.Set(DevicePasteState.Ready,
            ready > 0
                ? Localiser.Plural(AddDevicesStringKeys.LineReady, ready,
                    new Dictionary<string, string> { ["count"] = Formatter.Count(ready) })
                : Localiser.Text(AddDevicesStringKeys.LineReadyPlain),
            null);
    }

    /// <summary>
    /// The detailed sentence needs both an arrival date and a non-empty location; otherwise the
    /// generic held text is used.
    /// </summary>
    private string HeldSentence(DeviceConflictFacts? read) =>
        read?.CameInOn is { } since && read.LocationName.Length > 0
            ? Localiser.Text(AddDevicesStringKeys.LineHeldWhere, new Dictionary<string, string>
            {
                ["where"] = read.LocationName,
                ["date"] = Formatter.BusinessDate(since),
            })
            : Localiser.Text(AddDevicesStringKeys.LineHeld);

    /// <summary>
    /// Without a left date, the generic text is used. Sold names the buyer when there is one, or
    /// falls back to the walk-in wording. InRepair uses the returned wording, and any other state
    /// uses the generic text.
    /// </summary>
    private string LeftSentence(SerialState state, DeviceConflictFacts? read) =>
        read?.LeftOn is not { } on
            ? Localiser.Text(AddDevicesStringKeys.LineLeft)
            : state switch
            {
                SerialState.Sold when read.BuyerName.Length > 0 => Localiser.Text(
                    AddDevicesStringKeys.LineSold, new Dictionary<string, string>
                    {
                        ["customer"] = read.BuyerName,
                        ["date"] = Formatter.BusinessDate(on),
                    }),
                SerialState.Sold => Localiser.Text(
                    AddDevicesStringKeys.LineSoldWalkIn, new Dictionary<string, string>
                    {
                        ["date"] = Formatter.BusinessDate(on),
                    }),
                SerialState.WrittenOff => Localiser.Text(
                    AddDevicesStringKeys.LineWrittenOff, new Dictionary<string, string>
                    {
                        ["date"] = Formatter.BusinessDate(on),
                    }),
                SerialState.InRepair => Localiser.Text(
                    AddDevicesStringKeys.LineReturned, new Dictionary<string, string>
                    {
                        ["date"] = Formatter.BusinessDate(on),
                    }),
                _ => Localiser.Text(AddDevicesStringKeys.LineLeft),
            };

    /// <summary>
    /// Works synchronously and returns a completed task to fit the dialog's callback. A line
    /// received again gets no warranty prefill here; that happens after AcceptPaste turns it into a
    /// row.
    /// </summary>
    private Task ChoosePasteLineAsync(DevicePasteLine line, DevicePasteViewModel paste,
        DeviceConflictResult result)
    {
        switch (result.Choice)
        {
            case DeviceConflictChoice.RemoveLine:
                paste.Lines.Remove(line);
                break;
            case DeviceConflictChoice.OpenDevice:
                OpenDeviceRequested?.Invoke(this, result.Code);
                break;
            case DeviceConflictChoice.ReceiveAgain:
                DeviceCodeVerdict? verdict = line.Verdict;
                if (verdict?.Device is not null)
                {
                    line.ReceiveAgain(verdict.Device.Uid, verdict.Device.ProductUid,
                        Localiser.Text(AddDevicesStringKeys.LineReadyAgain));
                }

                break;
        }

        paste.Recount();
        Notify(nameof(Explain));
        Retotal();
        return Task.CompletedTask;
    }

    private void AcceptPaste(DevicePasteViewModel paste)
    {
        // The paste's group must still be one of the current groups, or nothing is appended.
        DeviceGroupViewModel? group = AllGroups.FirstOrDefault(g => g == paste.Group);
        if (group is null)
        {
            return;
        }

        var appended = new List<DeviceRowViewModel>();
        foreach (DevicePasteLine line in paste.Lines.Where(line => line.State == DevicePasteState.Ready))
        {
            // The first code becomes the serial and the rest a comma list. For [S1, I1, I2], the
            // serial is S1 and the others are "I1, I2". When SerialIsAlsoImei is set, the others
            // become "S1, I1, I2".
            DeviceCode first = line.Codes[0];
            string serial = first.Code;
            string others = string.Join(", ", line.Codes.Skip(1).Select(code => code.Code));
            if (line.SerialIsAlsoImei)
            {
                others = others.Length == 0 ? serial : serial + ", " + others;
            }

            DeviceRowViewModel row = group.AddRow(serial, others);
            if (line.ReadmitUid is { } readmit && line.ReadmitProductUid is { } readmitProduct)
            {
                row.SetReadmit(readmit, readmitProduct);
            }

            appended.Add(row);
        }

        // Only the lines the page read as ready leave it; whatever still needs an answer
        // stays where it is to be decided.
        paste.TakeReady();

        // Rows carrying a readmit are set to received again directly; the rest get ready or
        // incomplete by their fields.
        foreach (DeviceRowViewModel row in appended)
        {
            if (row.ReadmitUid is not null)
            {
                row.SetState(DeviceRowState.ReceivedAgain,
                    Localiser.Text(AddDevicesStringKeys.StatusAgain), Views.StatusTone.Info, null);
            }
            else if (IsComplete(row))
            {
                SetReady(row);
            }
            else
            {
                SetIncomplete(row);
            }
        }

        // The page returns to the first mode, and the table is retotalled and judged again with
        // the new rows.
        SelectedMode = Modes.First();
        Retotal();
        JudgeAsync();

        foreach (DeviceRowViewModel row in appended.Where(row => row.ReadmitUid is not null))
        {
            // Each prefill runs without being awaited; each one checks the version and readmit uid
            // itself before printing.
            _ = PrefillWarrantyAsync(row, row.ReadmitUid!.Value);
        }
    }

    /// <summary>
    /// Bumping documentVersion makes any check or read still in flight discard its answer. A fresh
    /// clientKey is drawn for the new document.
    /// </summary>
    private void Reset()
    {
        documentVersion++;
        orderVersion++;
        removing = null;
        removingSection = null;
        removingGroup = null;
        payDialog = null;
        payFor = null;
        confirmedPayment = null;
        ClearSections();
        NoteField.Clear();
        selectedReason = null;
        selectedMode = null;
        DropRefusal();

        conflictWasOpen = false;
        groupsCache = null;
        Buying?.Reset();
        clientKey = ids.NewId();

        NotifyDialogs();
        Notify(nameof(Removing));
        Refresh();
    }

    private static void Register(ICollection<InputField> fields,
        IDictionary<InputField, (DeviceGroupViewModel Group, DeviceRowViewModel? Row)> owners,
        InputField field, DeviceGroupViewModel group, DeviceRowViewModel? row = null)
    {
        fields.Add(field);
        // The indexer replaces an earlier owner of the same field, while fields.Add may list it
        // twice if it is registered again.
        owners[field] = (group, row);
    }

    /// <summary>
    /// Blank or whitespace-only text, or text that does not parse as money in the currency, gives
    /// null.
    /// </summary>
    private static Money? Price(InputField field, Currency currency) =>
        field.Text.Trim().Length > 0 && field.TryGetMoney(currency, out Money price) ? price : null;

    /// <summary>
    /// The decimal is cast, so fractions truncate toward zero (2.7 gives 2), and a value outside
    /// the Int32 range throws OverflowException.
    /// </summary>
    internal static Int32? Count(InputField field) =>
        field.Text.Trim().Length > 0 && field.TryGetNumber(out Decimal quantity) ? (Int32)quantity : null;

    // One serial line being bought: what the quantities of a buying line are read
    // from, and where the serials the operator scanned come from.
    private sealed partial record BoughtLine(Guid Product, Money Cost, Guid? OrderLine,
        List<DeviceUnitEntry> Devices, List<DeviceRowViewModel> Rows);
}
