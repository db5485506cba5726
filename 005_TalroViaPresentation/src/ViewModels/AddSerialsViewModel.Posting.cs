/*
 * Removes device rows, queues rows and paste lines for the conflict panel, and posts the intake
 * document. A post goes from PostAsync or RequestPostAsync through PostGuardedAsync to
 * PostCoreAsync. That core runs its checks in a fixed order and stops at the first refusal, and
 * otherwise hands the intake to the register and either settles the page or marks the lines the
 * store refused. A refusal can be stored with a cause predicate, and ForgetStaleRefusal uses it to
 * drop the refusal once the cause is gone. The pending queue, the announced set, the open conflict
 * and its owner are shared with row removal, so removing a row keeps them consistent.
 * documentVersion is read before each await, so work that outlives a document change is abandoned.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Presentation.DeviceConflict;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The serial intake page: serials of products coming into stock, or going
/// back out in a return. Each line is checked before it is posted.
/// </summary>
public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    /// <summary>Drops the rows that are gone from the pending and announced sets, and releases the open conflict when its row is gone or its paste is among the given groups.</summary>
    private void ReleaseRows(HashSet<DeviceRowViewModel> gone, IEnumerable<DeviceGroupViewModel> groups)
    {
        // Each removed row is taken off the announced set, whether or not it was announced.
        foreach (var row in gone)
        {
            announced.Remove(row);
        }
        // A queue has no way to remove an item from its middle, so it is rebuilt in its old order
        // without the removed rows; for example, A, B, C with B removed becomes A, C.
        if (pending.Count > 0)
        {
            var stale = pending.Where(row => !gone.Contains(row)).ToArray();
            pending.Clear();
            foreach (var row in stale)
            {
                pending.Enqueue(row);
            }
        }
        // Because && binds tighter than ||, this returns when no conflict is open, or when the
        // owner is neither a removed row nor a paste belonging to one of the given groups.
        if (conflict is not { IsOpen: true } ||
            (conflictOwner is not DeviceRowViewModel owned || !gone.Contains(owned)) &&
            (conflictOwner is not DevicePasteViewModel paste || !groups.Any(group => group.Paste == paste)))
        {
            return;
        }
        conflict.Release();
    }

    /// <summary>The section that owns the line.</summary>
    private DeviceProductSectionViewModel? SectionOf(DeviceGroupViewModel group) =>
        Sections.FirstOrDefault(section => section.Groups.Contains(group));

    public void RemoveRow(DeviceRowViewModel row) => RemoveRow(row, true);

    /// <summary>Removes one device's line. The focus moves to the row that took its place, or to its group when none did.</summary>
    private void RemoveRow(DeviceRowViewModel row, bool focus)
    {
        ArgumentNullException.ThrowIfNull(row);
        var group = row.Group;
        // The index is read before removal so that focus can go to the row that slides into the
        // same slot.
        var index = group.Rows.IndexOf(row);
        announced.Remove(row);
        group.RemoveRow(row);
        Retotal();
        // A row marked as a repeat may no longer be one with this row gone.
        RejudgeAfterRemoval();
        // Index is -1 when the row was not in its group. When the removed row was the last one,
        // index equals the new count: in a, b, c, removing c at index 2 leaves a count of 2, so
        // focus goes to the group with no row.
        if (focus && index >= 0)
        {
            RequestFocus(group, index < group.Rows.Count ? group.Rows[index] : null, DeviceFocusBox.Serial, bringIntoView: false);
        }
    }

    /// <summary>Judges the lines again when any of them is marked as a repeat.</summary>
    private void RejudgeAfterRemoval()
    {
        if (AllGroups.SelectMany(group => group.Rows).Any(row => row.State == DeviceRowState.Repeated))
        {
            // The task is discarded, so removal does not wait for the new judgement.
            _ = JudgeAsync();
        }
    }

    /// <summary>Judges the device lines.</summary>
    public Task CompleteRowAsync() => JudgeAsync();

    /// <summary>Queues a row that needs a decision for the conflict panel.</summary>
    public void DecideRow(DeviceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row is ignored if it needs no decision, has no verdict, or is already queued, so
        // calling this again does not queue it twice.
        if (!row.NeedsDecision || row.Verdict is null || pending.Contains(row))
        {
            return;
        }
        pending.Enqueue(row);
        PumpConflicts();
    }

    /// <summary>Opens the conflict panel for one paste line whose code matched a known device.</summary>
    public void DecideLine(DevicePasteLine line, DevicePasteViewModel paste)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(paste);
        var verdict = line.Verdict;
        // Only one conflict can be open. Unlike DecideRow, a paste line that arrives while the
        // panel is open is dropped, not queued, and its verdict must name a device.
        if (conflict is null || conflict.IsOpen || verdict is not { Device: not null })
        {
            return;
        }
        // Owner and group are stored so that ReleaseRows can close the panel if this paste's group
        // is removed. The callback passes the chosen result back with the line and the paste.
        conflictOwner = paste;
        conflictGroup = AllGroups.FirstOrDefault(group => group.Paste == paste);
        conflict.Begin(new DeviceConflictHost(verdict, result => ChoosePasteLineAsync(line, paste, result)));
    }

    /// <summary>Posts the document without the payment gate.</summary>
    public Task<SerialIntakeOutcome?> PostAsync(CancellationToken cancellationToken = default) => PostGuardedAsync(gate: false, cancellationToken);

    /// <summary>Posts the document with the payment gate raised.</summary>
    public Task<SerialIntakeOutcome?> RequestPostAsync(CancellationToken cancellationToken = default) => PostGuardedAsync(gate: true, cancellationToken);

    /// <summary>The one door for posting: a second press while posting is ignored, and a failure leaves the refusal on the page.</summary>
    private async Task<SerialIntakeOutcome?> PostGuardedAsync(bool gate, CancellationToken cancellationToken)
    {
        // A second call while a post is in flight returns null and posts nothing.
        if (posting)
        {
            return null;
        }
        posting = true;
        gatePayment = gate;
        Notify(nameof(IsPosting));
        Notify(nameof(CanPost));
        Notify(nameof(BarNote));
        // The document version is captured here so PostCoreAsync can tell whether the page moved
        // on to another document during an await.
        var document = documentVersion;
        try
        {
            return await PostCoreAsync(document, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exn) when (exn is not OperationCanceledException)
        {
            refusal = Localiser.Text(AddDevicesStringKeys.PostFailed);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            throw;
        }
        finally
        {
            // The flags are reset and totals recomputed on every exit path: success, refusal,
            // failure or cancellation.
            posting = false;
            gatePayment = false;
            Notify(nameof(IsPosting));
            Retotal();
        }
    }

    /// <summary>One post: checks the sections, variants, fields, warranty and unresolved lines, judges what is unchecked, then records the intake and reports what the store said back.</summary>
    private async Task<SerialIntakeOutcome?> PostCoreAsync(int document, CancellationToken cancellationToken)
    {
        // The earlier refusal and its cause are cleared first, so a message from a previous
        // attempt does not outlive this one.
        DropRefusal();
        ApplySellerRules();
        if (Sections.Count == 0)
        {
            // The stored predicate lets ForgetStaleRefusal drop this refusal as soon as a section
            // exists.
            Refuse(Localiser.Text(SerialPageStringKeys.RefusedProductRequired), () => Sections.Count == 0);
            return null;
        }
        var rows = ListedRows();
        if (rows.Count == 0)
        {
            Refuse(Localiser.Text(SerialPageStringKeys.RefusedNoLines), () => Tally().Listed == 0);
            return null;
        }
        foreach (var row in rows)
        {
            // Per-line results from an earlier post are cleared before new ones can be written.
            row.SetResult(string.Empty);
        }
        // Every group's variant message is reset, then set again where a variant is missing. The
        // first such group is kept for focus.
        DeviceGroupViewModel? firstMissing = null;
        foreach (var group in AllGroups)
        {
            group.SetVariantMessage(string.Empty);
            if (VariantMissing(group))
            {
                group.SetVariantMessage(Localiser.Text(AddDevicesStringKeys.VariantMissing));
                firstMissing ??= group;
            }
        }
        if (firstMissing is not null)
        {
            Refuse(Localiser.Text(AddDevicesStringKeys.RefusedVariant), () => AllGroups.Any(VariantMissing));
            RevealMarked(firstMissing, null, DeviceFocusBox.Scan);
            return null;
        }
        // Both checks run before either result is tested, so fields and warranty are both marked
        // in one pass.
        var fieldsValid = CheckFields(rows, out var invalidField);
        var warrantyValid = CheckWarranty(rows, out var invalidWarranty);
        if (!fieldsValid || !warrantyValid)
        {
            // This refusal is set without Refuse, so its cause stays null from DropRefusal and
            // ForgetStaleRefusal will not drop it on its own.
            refusal = Localiser.Text(SerialPageStringKeys.RefusedFixFields);
            // A bad field takes priority over a bad warranty. Judging by the call, the tuple holds
            // the field, group and row in that order.
            if (invalidField is { } marked)
            {
                RevealMarked(marked.Item2, marked.Item3, DeviceFocusBox.Serial, marked.Item1);
            }
            else if (invalidWarranty is not null)
            {
                RevealMarked(invalidWarranty.Group, invalidWarranty, DeviceFocusBox.Serial);
            }
            return null;
        }
        if (RefuseUnfinished(rows))
        {
            return null;
        }
        if (rows.Any(row => row.State == DeviceRowState.Unchecked))
        {
            // After judging, the post stops if the document changed, if judging left a refusal, or
            // if the re-listed rows are empty or unfinished. Rows are listed again because judging
            // can change which rows are listed.
            await JudgeAsync().ConfigureAwait(true);
            if (document != documentVersion)
            {
                return null;
            }
            if (HasRefusal)
            {
                return null;
            }
            rows = ListedRows();
            if (rows.Count == 0)
            {
                Refuse(Localiser.Text(SerialPageStringKeys.RefusedNoLines), () => Tally().Listed == 0);
                return null;
            }
            if (RefuseUnfinished(rows))
            {
                return null;
            }
        }
        // Unchecked is still tested here because judging may leave some rows unchecked. The
        // refusal's cause below leaves Unchecked out, so that refusal is dropped once no Held,
        // Left or Repeated row remains.
        var unresolved = rows.FirstOrDefault(row => row.State is DeviceRowState.Unchecked or DeviceRowState.Held or DeviceRowState.Left or DeviceRowState.Repeated);
        if (unresolved is not null)
        {
            Refuse(
                Localiser.Text(AddDevicesStringKeys.RefusedUnresolved),
                () => AllGroups.SelectMany(group => group.Rows).Any(row => row.IsListed && row.State is DeviceRowState.Held or DeviceRowState.Left or DeviceRowState.Repeated));
            // Every row that needs a decision and is not yet queued is announced and queued. Only
            // the first unresolved row gets focus.
            foreach (var row in rows.Where(row => row.NeedsDecision && !pending.Contains(row)))
            {
                announced.Add(row);
                pending.Enqueue(row);
            }
            PumpConflicts();
            RevealMarked(unresolved.Group, unresolved, DeviceFocusBox.Serial);
            return null;
        }
        if (IsBought)
        {
            return await PostBoughtAsync(rows, document, cancellationToken).ConfigureAwait(true);
        }
        var currency = Formatter.Profile.Currency;
        var intake = rows.Select(row => ToIntakeRow(row, currency)).ToArray();
        var stockActor = actors.BeginActionAs();
        // When no location is selected, the default location is fetched on the thread pool.
        var locationUid = selectedLocation?.Uid ?? await Task.Run<Guid>(sources.DefaultLocation, cancellationToken).ConfigureAwait(true);
        var stockIntake = new SerialIntake(
            clientKey,
            locationUid,
            intake,
            null,
            null,
            selectedReason?.Reason ?? MovementReason.PurchaseReceipt,
            NoteField.Text.Trim());
        // The guard verdict comes first: anything other than Executed, or a missing result,
        // becomes a refusal built by SerialRefusals.
        var outcome = await Task.Run(() => register.InvokeAsync(stockActor, stockIntake, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } result)
        {
            refusal = SerialRefusals.For(outcome.Verdict, Localiser, ownership);
            return null;
        }
        switch (result.Verdict)
        {
            case SerialIntakeVerdict.Registered:
            {
                // The notice is built before FinishDocument, while the pasted lines it counts are
                // still in the current groups.
                var notice = WithPastedNote(Localiser.Plural(
                    AddDevicesStringKeys.AddedNotice,
                    result.Lines.Count,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = Formatter.Count(result.Lines.Count),
                        ["document"] = result.DocumentNumber,
                    }));
                FinishDocument(document);
                if (printAddedLabels is not null)
                {
                    // Lines with an empty serial uid are left out of the set passed to OpenAdded.
                    OpenAdded(notice, [.. result.Lines.Where(line => line.SerialUid != Guid.Empty).Select(line => line.SerialUid)]);
                }
                else
                {
                    Completed?.Invoke(this, notice);
                }
                return result;
            }
            case SerialIntakeVerdict.LinesRefused:
            {
                var refused = 0;
                DeviceRowViewModel? firstRefused = null;
                // line.Index is a position in rows, which is the order the intake was built in.
                // Indexes past the end are skipped. For example, with three rows and index 1
                // refused, refused is 1 and only rows[1] is marked Refused.
                foreach (var line in result.Lines)
                {
                    if (line.Index >= rows.Count)
                    {
                        continue;
                    }
                    var failed = line.Verdict != SerialLineVerdict.Ok;
                    refused += failed ? 1 : 0;
                    var row = rows[line.Index];
                    row.SetResult(failed ? Localiser.Text(SerialRefusals.LineKey(line.Verdict)) : string.Empty);
                    if (failed)
                    {
                        row.SetState(DeviceRowState.Refused, string.Empty, StatusTone.Danger, row.Verdict);
                        firstRefused ??= row;
                    }
                }
                // Refuse is called even when every returned line is Ok, and then the count is 0.
                Refuse(
                    Localiser.Plural(SerialPageStringKeys.RefusedLines, refused, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(refused) }),
                    () => AllGroups.SelectMany(group => group.Rows).Any(row => row.State == DeviceRowState.Refused));
                if (firstRefused is not null)
                {
                    RevealMarked(firstRefused.Group, firstRefused, DeviceFocusBox.Serial);
                }
                return result;
            }
            default:
                // Any verdict not listed here falls back to the client-key text.
                refusal = Localiser.Text(result.Verdict switch
                {
                    SerialIntakeVerdict.UnknownProduct => SerialPageStringKeys.RefusedUnknownProduct,
                    SerialIntakeVerdict.NotSerialTracked => SerialPageStringKeys.RefusedNotSerialTracked,
                    SerialIntakeVerdict.NoLines => SerialPageStringKeys.RefusedNoLines,
                    SerialIntakeVerdict.ReasonNotAllowed => SerialPageStringKeys.RefusedReason,
                    SerialIntakeVerdict.NoNumberingSeries => SerialPageStringKeys.RefusedNumbering,
                    _ => SerialPageStringKeys.RefusedClientKey,
                });
                return result;
        }
    }

    /// <summary>
    /// Rows come out group by group in row order, which is the order the intake sends and
    /// line.Index points into.
    /// </summary>
    private List<DeviceRowViewModel> ListedRows() =>
        AllGroups.SelectMany(group => group.Rows).Where(row => row.IsListed).ToList();

    /// <summary>
    /// A variant is missing only when the group has rows, its family has variants, and no product
    /// uid is chosen.
    /// </summary>
    private static bool VariantMissing(DeviceGroupViewModel group) =>
        group.Rows.Count > 0 && group.Family.HasVariants && group.ProductUid == Guid.Empty;

    /// <summary>Marks every incomplete row and refuses the post when there is one.</summary>
    private bool RefuseUnfinished(IReadOnlyList<DeviceRowViewModel> rows)
    {
        // Every incomplete row is marked, not just the first one, but only the first gets focus.
        DeviceRowViewModel? first = null;
        foreach (var row in rows)
        {
            if (!IsComplete(row))
            {
                SetIncomplete(row);
                first ??= row;
            }
        }
        if (first is null)
        {
            return false;
        }
        Refuse(
            Localiser.Text(AddDevicesStringKeys.RefusedUnfinished),
            () => AllGroups.SelectMany(group => group.Rows).Any(row => row.IsListed && row.State == DeviceRowState.Incomplete));
        RevealMarked(first.Group, first, FocusBoxOf(first));
        return true;
    }

    private static DeviceFocusBox FocusBoxOf(DeviceRowViewModel row)
    {
        // The serial box is chosen when a needed serial parses to no codes. Otherwise the second
        // box is chosen only when SecondIsMissing holds.
        if (row.Group.NeedsSerial && DeviceCodes.ParseMixed(row.SerialField.Text, false).Codes.Count == 0)
        {
            return DeviceFocusBox.Serial;
        }
        return SecondIsMissing(row) ? DeviceFocusBox.Second : DeviceFocusBox.Serial;
    }

    private static bool SecondIsMissing(DeviceRowViewModel row)
    {
        var group = row.Group;
        // The second code is missing only when the group needs one and the second box parses to no
        // codes.
        if (!group.NeedsSecond || DeviceCodes.Parse(group.SecondKind, row.SecondField.Text).Codes.Count > 0)
        {
            return false;
        }
        if (group.SecondKind == DeviceCodeKind.Imei)
        {
            // For an IMEI second kind, a serial that passes IsImeiAsSerial counts as the second
            // code, so the row is not sent to the second box.
            return !DeviceCodes.Parse(DeviceCodeKind.SerialNumber, row.SerialField.Text).Codes.Any(code => DeviceCodes.IsImeiAsSerial(code.Code));
        }
        return true;
    }

    private void Refuse(string text, Func<bool> cause)
    {
        refusal = text;
        refusalCause = cause;
        // The text is stored again as the cause text so ForgetStaleRefusal can tell that the
        // current refusal is still the one this cause belongs to, and not one set later by direct
        // assignment.
        refusalCauseText = text;
    }

    private void DropRefusal()
    {
        refusal = string.Empty;
        refusalCause = null;
        refusalCauseText = string.Empty;
    }

    /// <summary>Drops the refusal once its cause no longer holds.</summary>
    private void ForgetStaleRefusal()
    {
        // The refusal is dropped only when it is non-empty, has a cause, still matches that
        // cause's text, and the cause no longer holds.
        if (refusal.Length > 0 && refusalCause is not null && string.Equals(refusal, refusalCauseText, StringComparison.Ordinal) && !refusalCause())
        {
            DropRefusal();
        }
    }

    /// <summary>Unfolds every section holding a marked row and brings the given one into view.</summary>
    private void RevealMarked(DeviceGroupViewModel group, DeviceRowViewModel? row, DeviceFocusBox box, InputField? field = null)
    {
        foreach (var section in Sections)
        {
            // Every section with a listed row that blocks the post, was refused, or carries a
            // result is unfolded, not just the one being focused.
            if (section.Groups.SelectMany(g => g.Rows).Any(r => r.IsListed && (r.BlocksPost || r.State == DeviceRowState.Refused || r.HasResult)))
            {
                section.Unfold();
            }
        }
        // Unlike RemoveRow's focus, this one asks for the row to be brought into view.
        RequestFocus(group, row, box, field, true);
    }

    private void RequestFocus(DeviceGroupViewModel group, DeviceRowViewModel? row = null, DeviceFocusBox box = DeviceFocusBox.Scan, InputField? field = null, bool bringIntoView = false)
    {
        var section = SectionOf(group);
        // A group that belongs to no section gets no focus and raises no event.
        if (section is null)
        {
            return;
        }
        section.Unfold();
        SectionRevealed?.Invoke(this, new DeviceSectionRevealedEventArgs(section, group, row, box, field, bringIntoView));
    }

    /// <summary>Brings the first row that blocks the post into view, opening its decision when it needs one.</summary>
    public void ShowFirstNotReady()
    {
        var row = Tally().FirstBlocking;
        if (row is null)
        {
            return;
        }
        if (row.NeedsDecision)
        {
            // A row that needs a decision is queued for the conflict panel before it is focused.
            DecideRow(row);
        }
        RequestFocus(row.Group, row, FocusBoxOf(row), null, true);
    }

    /// <summary>Appends a note on the pasted lines still waiting, if any.</summary>
    private string WithPastedNote(string done)
    {
        var pasted = AllGroups.Sum(PastedWaiting);
        return pasted == 0 ? done : $"{done} {Localiser.Plural(AddDevicesStringKeys.PasteKept, pasted, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(pasted) })}";
    }

    private static int PastedWaiting(DeviceGroupViewModel group)
    {
        var paste = group.Paste;
        if (paste is null)
        {
            return 0;
        }
        // A paste counts its parsed lines. With none parsed, it counts the non-empty trimmed lines
        // of its raw text, so "a\n\n b \n" counts 2.
        return paste.Lines.Count > 0
            ? paste.Lines.Count
            : paste.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    /// <summary>Settles the page after a post: resets it, keeping the sections whose pastes still wait, without their rows.</summary>
    private void FinishDocument(int document)
    {
        // A post that finished for an older document leaves the current page untouched.
        if (document != documentVersion)
        {
            return;
        }
        var revealed = Sections
            .Where(section => section.Groups.Any(group => PastedWaiting(group) > 0))
            .ToList();
        // Paste mode is read before Reset. The rows of kept sections are removed so that only
        // their pastes come back after Reset.
        var keepPaste = IsPasteMode && revealed.Count > 0;
        foreach (var row in revealed.SelectMany(section => section.Groups).SelectMany(group => group.Rows).ToList())
        {
            row.Group.RemoveRow(row);
        }
        Reset();
        if (revealed.Count == 0)
        {
            return;
        }
        foreach (var section in revealed)
        {
            // The kept sections are added back after Reset, and the mode and reason are then
            // applied again.
            Sections.Add(section);
        }
        if (keepPaste)
        {
            SelectedMode = Modes[1];
        }
        OnReasonChanged();
    }
}
