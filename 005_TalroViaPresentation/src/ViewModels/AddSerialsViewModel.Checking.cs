/*
 * Works out the status of each device row: waiting, being checked or ready. Recounts the bound
 * totals and the footer line whenever the lists change, and checks the typed fields and cover
 * dates before posting. Edits flow through Reconsider and Retotal, which refresh headers and group
 * counts, raise property notices and then total the money. JudgeAsync lets only one judge loop run
 * at a time, using judgeLoop and judgeAgain. Each pass gathers every typed code, calls the check
 * service once, hands the verdicts back to the rows by position, and drops answers made stale by a
 * newer documentVersion or an edited row. The passes share refusal, announced and pending, and
 * hand rows that need a decision to PumpConflicts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    #region Counting, conflicts, pop‑ups

    /// <summary>What the customer rules say of a typed line bought from a customer.
    /// Nothing for a supplier's goods or a line with no codes typed.</summary>
    private static SerialLineVerdict? FormSlip(DeviceRowViewModel row)
    {
        // A line with nothing typed gets no rule verdict, so IncompleteText falls through to its
        // generic or missing-field wording.
        IReadOnlyList<DeviceCode> codes = row.CodesTyped();
        if (codes.Count == 0)
        {
            return null;
        }

        DeviceGroupViewModel group = row.Group;
        if (!group.FromCustomer)
        {
            return null;
        }

        // The lock answer is passed only when the group shows locks; otherwise null tells the
        // rules there is nothing to judge on locks.
        bool? locksCleared = group.ShowsLocks ? row.LocksCleared : null;
        return DeviceCustomerRules.Check(
            group.DeviceType,
            codes,
            group.SelectedCondition!.Value,
            locksCleared);
    }

    /// <summary>Why a line is waiting, in words — so someone away from the till
    /// knows what to do: fill the missing field, or fix the value they typed.</summary>
    private string IncompleteText(DeviceRowViewModel row)
    {
        DeviceGroupViewModel group = row.Group;

        // The reasons are tried in a fixed order: missing serial, missing second code,
        // customer-rule refusal, then a generic hint. The serial counts as missing when parsing
        // yields no codes, so text that parses to nothing is treated like an empty box.
        if (group.NeedsSerial && DeviceCodes.ParseMixed(row.SerialField.Text, false).Codes.Count == 0)
        {
            return Localiser.Text(AddDevicesStringKeys.StatusNeedsSerial);
        }

        if (SecondIsMissing(row))
        {
            // Only a MAC address second kind gets the MAC wording; every other second kind is
            // reported as a missing IMEI.
            ResourceKey key = group.SecondKind == DeviceCodeKind.MacAddress
                ? AddDevicesStringKeys.StatusNeedsMac
                : AddDevicesStringKeys.StatusNeedsImei;
            return Localiser.Text(key);
        }

        SerialLineVerdict? slip = FormSlip(row);
        if (slip is { } verdict)
        {
            return Localiser.Text(SerialRefusals.LineKey(verdict));
        }

        // Reached when the fields are present and no rule refuses, so the line just still needs a
        // code.
        return Localiser.Text(AddDevicesStringKeys.StatusNeedsCode);
    }

    /// <summary>Puts a listed line back to how it stands: otherwise waiting or ready.
    /// A line already being checked keeps that until the check answers.</summary>
    private void Reconsider(DeviceRowViewModel row)
    {
        // Rows that are not listed keep whatever state they have.
        if (!row.IsListed)
        {
            return;
        }

        bool complete = IsComplete(row);

        // Only a waiting row is promoted, to Unchecked with blank text, so the next judge pass can
        // fill its status; a row already Ready stays Ready.
        if (complete && row.State == DeviceRowState.Incomplete)
        {
            row.SetState(DeviceRowState.Unchecked, string.Empty, StatusTone.Neutral);
            return;
        }
        // Only Ready and Held rows drop back when they lose a field; an Unchecked row keeps that
        // state until the check answers.
        if (!complete
            && row.State is DeviceRowState.Ready or DeviceRowState.Held)
        {
            SetIncomplete(row);
        }
    }

    private void SetIncomplete(DeviceRowViewModel row)
    {
        row.SetState(DeviceRowState.Incomplete, IncompleteText(row), StatusTone.Warn);
    }

    private void SetReady(DeviceRowViewModel row)
    {
        // For example, a ready row with 2 changed values shows the changed text in the Info tone,
        // while 0 changes shows the ready text in the Positive tone.
        int changed = row.ChangedCount;
        row.SetState(
            DeviceRowState.Ready,
            changed > 0
                ? Localiser.Text(AddDevicesStringKeys.StatusChanged)
                : Localiser.Text(AddDevicesStringKeys.StatusReady),
            changed > 0 ? StatusTone.Info : StatusTone.Positive);
    }

    private void Retotal()
    {
        // A stale refusal is cleared first so the Refusal and HasRefusal notices below report its
        // current value. Headers and group counts are refreshed before Tally reads them.
        ForgetStaleRefusal();
        RefreshHeaders();
        foreach (DeviceGroupViewModel group in AllGroups)
        {
            group.Recount();
        }

        ApplyCountTexts(Tally());
        Notify(nameof(ReadyCount));
        Notify(nameof(ListedCount));
        Notify(nameof(NotReadyCount));
        Notify(nameof(CanPost));
        Notify(nameof(HasNotReady));
        Notify(nameof(HasWork));
        Notify(nameof(IsDirty));
        Notify(nameof(StateText));
        Notify(nameof(BarLead));
        Notify(nameof(BarNote));
        Notify(nameof(DevicesHeading));
        Notify(nameof(PostLabel));
        Notify(nameof(NotReadyText));
        Notify(nameof(NotReadyGo));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        // Money comes last; it refreshes each section and rebuilds the footer from the new totals.
        RetotalMoney();
    }

    private (Money Cost, int Devices) Totals()
    {
        // Every section is totalled in the profile's currency. With no sections the result is zero
        // cost and 0 devices.
        Currency currency = Formatter.Profile.Currency;
        Money cost = Money.Zero(currency);
        int devices = 0;
        foreach (DeviceProductSectionViewModel section in Sections)
        {
            cost += section.CostTotal(currency);
            devices += section.DeviceCount;
        }
        return (cost, devices);
    }

    /// <summary>The section prices and the footer cost move with the groups.</summary>
    private void RetotalMoney()
    {
        foreach (DeviceProductSectionViewModel section in Sections)
        {
            section.Refresh();
        }

        (Money cost, int devices) = Totals();
        RefreshFoot(cost, devices);
        if (IsBought)
        {
            // The buying panel is told the total only on a purchase.
            Buying?.SetTotal(cost, devices);
        }
    }

    private void RefreshFoot()
    {
        (Money cost, int devices) = Totals();
        RefreshFoot(cost, devices);
    }

    private void RefreshFoot(Money cost, int devices)
    {
        // With no sections the footer is blanked and the plural texts are skipped, but both
        // notices are still raised.
        if (Sections.Count == 0)
        {
            FootLine = string.Empty;
            Notify(nameof(FootLine));
            Notify(nameof(HasSections));
            return;
        }

        string productsText = Localiser.Plural(
            AddDevicesStringKeys.FootDevices,
            devices,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(devices),
            });

        // Only sections holding devices count as products; for example, three sections with one of
        // them empty give 2 products.
        int productCount = Sections.Count(section => section.DeviceCount > 0);
        string productsCount = Localiser.Plural(
            AddDevicesStringKeys.FootProducts,
            productCount,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(productCount),
            });

        // The cost appears only on a purchase whose cost is shown; otherwise the footer names
        // devices and products alone.
        FootLine = IsBought && ShowsCost
            ? Localiser.Text(
                AddDevicesStringKeys.FootWithCost,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["devices"] = productsText,
                    ["products"] = productsCount,
                    ["cost"] = Formatter.Amount(cost),
                })
            : Localiser.Text(
                AddDevicesStringKeys.Foot,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["devices"] = productsText,
                    ["products"] = productsCount,
                });
        Notify(nameof(FootLine));
        Notify(nameof(HasSections));
    }

    private void OnCostTyped(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the cost text retotal; other property changes on the field are ignored.
        if (e.PropertyName == nameof(InputField.Text))
        {
            RetotalMoney();
        }
    }

    private void NotifyWork()
    {
        Notify(nameof(HasWork));
        Notify(nameof(IsDirty));
        Notify(nameof(StateText));
    }

    private static string Caption(string heading) => heading.ToUpperInvariant();

    private void NotifyGroups(DeviceProductSectionViewModel section)
    {
        // The group list has changed, so the cached groups are dropped before Retotal walks
        // AllGroups.
        groupsCache = null;
        foreach (DeviceGroupViewModel group in section.Groups)
        {
            // A group cannot be removed when it is its section's only group; with two or more,
            // each can be.
            group.CanRemove = section.Groups.Count > 1;
        }
        Retotal();
    }

    private void NotifySections()
    {
        groupsCache = null;
        Notify(nameof(HasSections));
        Retotal();
    }

    /// <summary>Marks every group after the first of its product as following —
    /// derived at paint time, so removing the middle one renumbers.</summary>
    private void RefreshHeaders()
    {
        foreach (DeviceProductSectionViewModel section in Sections)
        {
            // For example, groups A, B and C give A not following and B and C following; remove A
            // and B becomes the first.
            bool first = true;
            foreach (DeviceGroupViewModel group in section.Groups)
            {
                group.IsFollowing = !first;
                first = false;
            }
        }
    }

    private void NotifyDialogs()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsConflictOpen));
        Notify(nameof(IsSupplierOpen));
        Notify(nameof(IsCustomerOpen));
        Notify(nameof(IsAddedOpen));
        Notify(nameof(IsRemoveOpen));
        Notify(nameof(IsPayOpen));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogName));
    }
    #endregion

    #region Checking, judging and posting

    /// <summary>Tests every text that could block posting and names the first field
    /// that blocks. Groups without rows are left alone.</summary>
    private bool CheckFields(
        IReadOnlyList<DeviceRowViewModel> rows,
        out (InputField Field, DeviceGroupViewModel Group, DeviceRowViewModel? Row)? first)
    {
        Dictionary<InputField, (DeviceGroupViewModel Group, DeviceRowViewModel? Row)> owners = new();
        // The note box is always checked but never given an owner, so it can fail the check
        // without ever being returned as the first blocker.
        List<InputField> fields = [NoteField];

        IEnumerable<DeviceGroupViewModel> liveGroups = AllGroups
            .Where(group => group.Rows.Count > 0);
        foreach (DeviceGroupViewModel group in liveGroups)
        {
            // The group price is taken for every live group that shows prices, paired or not; only
            // the minimum price and cost depend on PricesPerLine.
            if (group.ShowsPrices) Take(group.PriceField, group);
            // A batch of paired lines carries one price per row — a single product
            // price would just repeat the first row's number on the shelf label.
            if (!group.PricesPerLine)
            {
                if (group.ShowsGroupMinPrice) Take(group.MinPriceField, group);
                if (group.ShowsCost) Take(group.CostField, group);
            }
        }
        foreach (DeviceRowViewModel row in rows)
        {
            Take(row.SerialField, row.Group, row);
            if (row.ShowsSecond) Take(row.SecondField, row.Group, row);
            if (row.Group.ShowsPrices) Take(row.PriceField, row.Group, row);
            Take(row.NoteField, row.Group, row);
            if (row.Group.ShowsLineMinPrice) Take(row.MinPriceField, row.Group, row);
            if (row.Group.ShowsLineCost) Take(row.CostField, row.Group, row);
            if (row.ShowsConditionFacts)
            {
                Take(row.BatteryField, row.Group, row);
                Take(row.CyclesField, row.Group, row);
            }
        }

        // The check sees the boxes in insertion order: the note, then group-level boxes, then each
        // row's boxes.
        bool ok = InputForm.Check([.. fields]);
        first = null;
        if (!ok)
        {
            // The first blocker is the earliest owned box in that same order, so a group's price
            // is named before any row's serial.
            foreach (InputField field in fields)
            {
                if (field.Blocks && owners.TryGetValue(field, out var owner))
                {
                    first = (field, owner.Group, owner.Row);
                    break;
                }
            }
        }
        return ok;

        void Take(InputField field, DeviceGroupViewModel group, DeviceRowViewModel? row = null)
        {
            // Each box is checked and named once, however many times a group and its rows offer
            // it; the callers above pass only the boxes that are on screen.
            if (owners.ContainsKey(field))
            {
                return;
            }

            fields.Add(field);
            owners[field] = (group, row);
        }
    }

    /// <summary>Checks each carried cover's end date and each typed cover start against
    /// the group's condition. Every bad box is named; the first bad row is returned.</summary>
    private bool CheckWarranty(IReadOnlyList<DeviceRowViewModel> rows, out DeviceRowViewModel? firstBad)
    {
        bool ok = true;
        firstBad = null;

        // Only rows with cover-end boxes are checked; the others pass untouched.
        foreach (DeviceRowViewModel row in rows.Where(row => row.CoverEnds.Count > 0))
        {
            DeviceGroupViewModel group = row.Group;
            Dictionary<string, DateOnly> ends = new(StringComparer.Ordinal);
            foreach (CoverEndBox box in row.CoverEnds)
            {
                // The old message is cleared first, so a corrected box loses its error on the next
                // check.
                box.Error = string.Empty;
                // An unreadable date is flagged and skipped. A box that reads as no date is left
                // out of the map, so the carried check still runs without it.
                if (!box.TryRead(out DateOnly? end))
                {
                    box.Error = Localiser.Text(InputStringKeys.NotADate);
                    ok = false;
                    firstBad ??= row;
                    continue;
                }
                if (end is not null)
                {
                    ends[box.CoverName] = end.Value;
                }
            }

            DeviceWarrantyProblem problem = DeviceWarranty.CheckCarried(
                group.CoversNow,
                group.SelectedCondition!.Value,
                ends,
                null,
                group.Today,
                out string badKind);
            if (problem != DeviceWarrantyProblem.None)
            {
                // The cover is found by the rule lookup first and by exact name second. If neither
                // matches, the message is built without a cover or a latest end date.
                WarrantyCover? cover = DeviceWarranty.CoverFor(group.CoversNow, badKind)
                    ?? group.CoversNow.FirstOrDefault(entry => entry.Name == badKind);
                CoverEndBox? endBox = row.CoverEnds.FirstOrDefault(each => each.CoverName == badKind);
                // Only the box for the offending cover shows the message; if no box has that name,
                // nothing is shown there, but the check still fails.
                endBox?.Error = DeviceWarrantyWords.Refusal(
                    Localiser,
                    Formatter,
                    problem,
                    cover,
                    badKind,
                    cover is null ? null : DeviceWarranty.MaxEnd(cover, group.Today));
                ok = false;
                firstBad ??= row;
            }
        }

        // Typed cover starts are judged on the condition and today's date alone, so their messages
        // carry no cover or end date.
        foreach (DeviceRowViewModel row in rows.Where(row => row.CoverStarts.Count > 0))
        {
            Dictionary<string, DateOnly> starts = new(StringComparer.Ordinal);
            foreach (CoverEndBox box in row.CoverStarts)
            {
                box.Error = string.Empty;
                if (!box.TryRead(out DateOnly? start))
                {
                    box.Error = Localiser.Text(InputStringKeys.NotADate);
                    ok = false;
                    firstBad ??= row;
                    continue;
                }
                if (start is not null)
                {
                    starts[box.CoverName] = start.Value;
                }
            }

            DeviceWarrantyProblem problem = DeviceWarranty.CheckStarted(
                row.Group.SelectedCondition!.Value,
                starts,
                row.Group.Today,
                out string badKind);
            if (problem == DeviceWarrantyProblem.None)
            {
                continue;
            }

            CoverEndBox? startBox = row.CoverStarts.FirstOrDefault(each => each.CoverName == badKind);
            startBox?.Error = DeviceWarrantyWords.Refusal(Localiser, Formatter, problem, null, badKind, null);
            ok = false;
            firstBad ??= row;
        }

        return ok;
    }

    /// <summary>Runs the module's judge now, unless a run is already judging. Several
    /// runs over one document would each count what the others placed and double it.</summary>
    private Task JudgeAsync()
    {
        // While a run is in flight, the call only flags a rerun and returns the same task. Any
        // number of calls during one pass collapse into one extra pass, and callers wait for it
        // too.
        if (!judgeLoop.IsCompleted)
        {
            judgeAgain = true;
            return judgeLoop;
        }

        judgeLoop = RunJudgeLoopAsync();
        return judgeLoop;
    }

    private async Task RunJudgeLoopAsync()
    {
        do
        {
            // The flag is reset before each pass, so a request arriving mid-pass brings exactly
            // one more loop.
            judgeAgain = false;
            // Resuming on the captured context keeps row and property updates on the thread that
            // started the judge.
            await JudgeOnceAsync().ConfigureAwait(true);
        }
        while (judgeAgain);
    }

    private async Task JudgeOnceAsync()
    {
        // This snapshot lets the pass throw away its whole answer if the document changes while
        // the service runs.
        int mine = documentVersion;

        // Every identifier typed in a row, with the row's code version at the time.
        List<(DeviceRowViewModel Row, IReadOnlyList<DeviceCode> Codes, int Version)> items = AllGroups
            .SelectMany(group => group.Rows)
            .Select(row => (Row: row, Codes: row.Codes(), row.CodeVersion))
            .Where(item => item.Codes.Count > 0)
            .ToList();

        // Rows with no codes are marked waiting at once; they never reach the service.
        foreach (DeviceRowViewModel row in AllGroups.SelectMany(group => group.Rows)
            .Where(row => row.Codes().Count == 0))
        {
            SetIncomplete(row);
        }

        if (items.Count == 0)
        {
            Retotal();
            return;
        }

        // The codes are flattened in item order; verdicts come back in that same order and are
        // sliced by position below.
        List<DeviceCode> codes = items.SelectMany(item => item.Codes).ToList();

        foreach ((DeviceRowViewModel Row, _, _) in items.Where(item =>
            item.Row.State == DeviceRowState.Unchecked))
        {
            Row.SetState(DeviceRowState.Unchecked, Localiser.Text(
                AddDevicesStringKeys.StatusChecking), StatusTone.Neutral);
        }

        GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> outcome;
        try
        {
            // The actor is taken on the current thread before the work moves to the pool.
            UserActor who = actors.BeginActionAs();
            outcome = await Task
                .Run(() => check.InvokeAsync(who, codes))
                .ConfigureAwait(true);
        }
        catch (Exception exn) when (exn is not OperationCanceledException)
        {
            // When the call fails, the refusal is shown, the checking text is cleared, and rows
            // keep their Unchecked state. Cancellation is not caught and propagates.
            refusal = Localiser.Text(AddDevicesStringKeys.CheckFailed);
            EndChecking(items.Select(item => item.Row));
            Retotal();
            return;
        }

        if (mine != documentVersion)
        {
            return;
        }

        // A result whose count differs from the codes sent is treated as failure, because the
        // slicing below needs exactly one verdict per code.
        if (outcome.Verdict != GuardVerdict.Executed
            || outcome.Result is null
            || outcome.Result.Count != codes.Count)
        {
            // A refused guard gets its own wording; an executed call with an unusable result gets
            // the generic check-failed text.
            refusal = outcome.Verdict == GuardVerdict.Executed
                ? Localiser.Text(AddDevicesStringKeys.CheckFailed)
                : SerialRefusals.For(outcome.Verdict, Localiser, ownership);
            EndChecking(items.Select(item => item.Row));
            Retotal();
            return;
        }

        DropRefusal();
        int offset = 0;
        // Rows removed during the await are absent from this set and are skipped below.
        HashSet<DeviceRowViewModel> live = [];
        foreach (DeviceGroupViewModel group in AllGroups)
        {
            foreach (DeviceRowViewModel row in group.Rows)
            {
                live.Add(row);
            }
        }

        List<DeviceRowViewModel> judged = [];
        foreach ((DeviceRowViewModel row, IReadOnlyList<DeviceCode> taken, int version) in items)
        {
            // For example, row A with 2 codes takes verdicts 0 and 1 and row B with 1 code takes
            // verdict 2. The offset moves even for skipped rows so later rows stay aligned.
            IReadOnlyList<DeviceCodeVerdict> mine2 = outcome.Result
                .Skip(offset).Take(taken.Count).ToArray();
            offset += taken.Count;

            // A row removed or retyped since the snapshot is not judged; only its checking text is
            // cleared, leaving it for a later pass.
            if (!live.Contains(row) || row.CodeVersion != version)
            {
                if (row.State == DeviceRowState.Unchecked && row.StatusText.Length > 0)
                {
                    row.SetState(DeviceRowState.Unchecked, string.Empty, StatusTone.Neutral);
                }
                continue;
            }

            ApplyVerdict(row, mine2);
            judged.Add(row);
        }

        // A row needing a decision is queued only once, because announced remembers it across
        // passes; PumpConflicts then opens the queued pop-ups.
        foreach (DeviceRowViewModel row in judged.Where(row => row.NeedsDecision && !announced.Contains(row)))
        {
            announced.Add(row);
            pending.Enqueue(row);
        }
        Retotal();
        PumpConflicts();
    }

    private static void EndChecking(IEnumerable<DeviceRowViewModel> rows)
    {
        foreach (DeviceRowViewModel row in rows)
        {
            // Only rows still Unchecked lose their checking text; rows already judged keep their
            // state and status.
            if (row.State == DeviceRowState.Unchecked)
            {
                row.SetState(DeviceRowState.Unchecked, string.Empty, StatusTone.Neutral);
            }
        }
    }
    #endregion

}
