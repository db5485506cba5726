using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    private async Task FillFromOrderAsync(DeviceOrderChoice? order)
    {
        // Two stamps guard the async read: a newer order pick bumps orderVersion and a new
        // document bumps documentVersion, so a finished read that lost to either is dropped at the
        // check after the await.
        int mine = ++orderVersion;
        int document = documentVersion;
        foreach (DeviceGroupViewModel group in AllGroups)
        {
            // Hints from the previous order are wiped first, so choosing no order (null) leaves
            // every group without an on-order hint.
            group.SetOnOrderHint(string.Empty);
        }

        if (order is null)
        {
            Retotal();
            return;
        }

        // The named order's lines carry their own product UIDs, so each
        // unknown product's family is read once, the way a fresh pick would
        // read it.
        Guid[] needed = [.. (from line in order.Lines select line.ProductUid)
            .Distinct()
            .Where(uid => SectionHolding(uid) is null)];
        IReadOnlyList<SerialProductFamily> families = [];
        if (needed.Length > 0)
        {
            families = await Task.Run(() => ReadFamilies(needed)).ConfigureAwait(true);
        }

        // Any later call to this method or a document change since the read began makes this
        // result stale; nothing on screen is touched then.
        if (orderVersion != mine || document != documentVersion)
        {
            return;
        }

        var planned = families.ToList();
        // Reconciling happens only when no group in the batch holds a row; once anything is
        // scanned, sections are only ever added, never removed or reordered.
        bool reconcile = AllGroups.All(group => group.Rows.Count == 0);
        if (reconcile)
        {
            // A batch with nothing scanned yet is rebuilt in the order's
            // line order, keeping the sections the order still covers.
            foreach (DeviceProductSectionViewModel existing in Sections)
            {
                // An existing section stays when some order line falls in its family and the fresh
                // read did not already return that family, so no family is planned twice.
                bool stays = order.Lines.Any(line => Covers(existing.Family, line.ProductUid))
                    && planned.All(each => each.MainUid != existing.Family.MainUid);
                if (stays)
                {
                    planned.Add(existing.Family);
                }
            }

            // Clearing also drops queued announcements, pending focus and any open conflict, which
            // is safe here because no rows exist yet.
            ClearSections();
            // Sections are sorted by the first order line their family covers; for lines A, B, C
            // covering families X, Y, X, X sorts at 0 and Y at 1. OrderBy is stable, so ties keep
            // their planned order.
            planned = [.. planned.OrderBy(family =>
                order.Lines.ToList().FindIndex(line => Covers(family, line.ProductUid)))];
        }

        foreach (SerialProductFamily family in planned)
        {
            // A family whose section survived reconciling, or that was already present without
            // reconciling, is not opened a second time.
            if (SectionByMain(family.MainUid) is null)
            {
                AddSection(family, preselected: null, withGroup: false);
            }
        }

        // Each purchased line prefills its own variant's group with its
        // unit cost (separate lines for separate variants — nothing
        // combines) and counts toward that group's on-order hint.
        var onOrder = new Dictionary<DeviceGroupViewModel, int>();
        var seeded = new HashSet<DeviceGroupViewModel>(); // the cost seeds once per group
        foreach (DeviceOrderLine line in order.Lines)
        {
            DeviceProductSectionViewModel? holding = SectionHolding(line.ProductUid);
            if (holding is null)
            {
                // A line whose product has no section after planning could not be read as a
                // tracked family; the refusal is recorded and the other lines still prefill.
                refusal = Localiser.Text(SerialPageStringKeys.RefusedNotSerialTracked);
                continue;
            }

            // A line reuses the group already bound to its product; otherwise a new group is made,
            // preselected on the line's variant only when the family has variants.
            DeviceGroupViewModel group = holding.Groups.FirstOrDefault(each => each.ProductUid == line.ProductUid)
                ?? NewGroup(holding,
                    holding.Family.HasVariants
                        ? holding.VariantOptions.FirstOrDefault(option => Equals(option.Key, line.ProductUid))
                        : null);
            if (!holding.Groups.Contains(group))
            {
                holding.Groups.Add(group);
            }

            // Only the first line reaching a group may seed its cost, and only if the group is
            // empty or its cost box is blank, so typed costs on scanned groups survive.
            if (seeded.Add(group)
                && line.UnitCost is Money cost
                && (group.Rows.Count == 0 || group.CostField.Text.Trim().Length == 0))
            {
                group.CostField.Text = Formatter.Editable(cost);
            }

            // Counts add up per group: two lines for the same variant with 3 and 2 still to come
            // give a hint of 5.
            onOrder[group] = onOrder.GetValueOrDefault(group) + line.StillToCome;
        }

        foreach ((DeviceGroupViewModel group, int still) in onOrder)
        {
            group.SetOnOrderHint(Localiser.Text(
                AddDevicesStringKeys.OnOrder,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(still) }));
        }

        // refusal is written through the field, so both dependent properties are raised by hand
        // once all lines are handled.
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Retotal();
    }

    private List<SerialProductFamily> ReadFamilies(IReadOnlyList<Guid> uids)
    {
        var seen = new List<SerialProductFamily>();
        foreach (Guid uid in uids)
        {
            // Once one uid has read a family, its sibling variants and head are skipped, so each
            // family is read at most once per call.
            if (seen.Any(family => Covers(family, uid)))
            {
                continue;
            }

            SerialProductFamily? family = sources.ReadFamily(uid);
            if (family is not null)
            {
                seen.Add(family);
            }
        }

        return seen;
    }

    private static bool Covers(SerialProductFamily family, Guid productUid) =>
        family.MainUid == productUid || family.Variants.Any(variant => variant.ProductUid == productUid);

    private DeviceProductSectionViewModel? SectionByMain(Guid mainUid) =>
        Sections.FirstOrDefault(section => section.Family.MainUid == mainUid);

    private DeviceProductSectionViewModel? SectionHolding(Guid productUid) =>
        Sections.FirstOrDefault(section => Covers(section.Family, productUid));

    private async Task LoadAsync(IReadOnlyList<Guid> productUids)
    {
        int mine = documentVersion;
        // The buying data loads alongside the family reads rather than after them; a missing or
        // disallowed Buying takes no time.
        Task billing = Buying is not null && CanBuy ? Buying.LoadAsync() : Task.CompletedTask;
        (IReadOnlyList<SerialPlaceChoice> places, Guid fallback,
         List<(SerialProductFamily Family, List<Guid> Uids)> opened) = await Task.Run(() =>
        {
            // Group the given products into families: a variant folds into
            // its head's family; the shared read is one per family, however
            // many of its variants the call names.
            var gathered = new List<(SerialProductFamily Family, List<Guid> Uids)>();
            foreach (Guid uid in productUids)
            {
                // A uid in a family already gathered adds no read; a variant uid is remembered
                // once so it can get its own group, while the head uid adds nothing.
                int known = gathered.FindIndex(each => Covers(each.Family, uid));
                if (known >= 0)
                {
                    if (uid != gathered[known].Family.MainUid && !gathered[known].Uids.Contains(uid))
                    {
                        gathered[known].Uids.Add(uid);
                    }

                    continue;
                }

                SerialProductFamily? family = sources.ReadFamily(uid);
                if (family is not null)
                {
                    // A family first read through a variant records that variant as its first uid
                    // to open.
                    gathered.Add((family, family.PickedVariantUid is Guid picked ? [picked] : []));
                }
            }

            return (sources.Locations(), sources.DefaultLocation(), gathered);
        }).ConfigureAwait(true);
        await billing.ConfigureAwait(true); // The banner must be armed before the batch renders.
        // Only the document stamp is checked: a document replaced during the load discards
        // everything, including the location list.
        if (mine != documentVersion)
        {
            return;
        }

        // The location chooser, rebound per document: the default place
        // when it is listed, otherwise the first one.
        Locations.Clear();
        foreach (SerialPlaceChoice place in places)
        {
            Locations.Add(place);
        }

        // The default place wins when listed; otherwise the first place, and null when there are
        // none.
        selectedLocation = Locations.FirstOrDefault(place => place.Uid == fallback) ?? Locations.FirstOrDefault();
        Notify(nameof(ShowsLocations));
        Notify(nameof(SelectedLocation));

        foreach ((SerialProductFamily family, List<Guid> uids) in opened)
        {
            // The first named variant preselects the section's opening group; each further one
            // opens its own group, but only if it is among the section's variant options.
            PickerOption? preselected = uids.Count > 0 ? OptionOf(family, uids[0]) : null;
            DeviceProductSectionViewModel section = AddSection(family, preselected, withGroup: true);
            foreach (Guid uid in uids.Skip(1))
            {
                if (OptionOf(family, uid) is PickerOption named
                    && section.VariantOptions.FirstOrDefault(each => Equals(each.Key, named.Key)) is not null)
                {
                    section.Groups.Add(NewGroup(section, section.VariantOptions.First(each => Equals(each.Key, named.Key))));
                }
            }
        }

        Refresh();
    }

    /// <summary>
    /// Picks one catalog product for the batch. A product a section already
    /// holds is revealed there; otherwise its family is read and a new
    /// section opens with its first group waiting for a scan. A pick that
    /// cannot back a tracked device writes a refusal and changes nothing.
    /// </summary>
    public Task AddProductAsync(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        // The task is kept in loading as well as returned, so the pending pick stays reachable
        // after this call.
        loading = ChooseAsync(pick);
        return loading;
    }

    private async Task ChooseAsync(ProductPick pick)
    {
        int mine = documentVersion;
        // Any earlier refusal is cleared before the pick, so a pick that succeeds leaves no stale
        // message.
        DropRefusal();

        // A library pick is made into a catalog product first — one
        // template or a whole family.
        if (pick.Library is { } item && sources.Library is { } library)
        {
            // A null result means nothing usable was made; the refusal, if any, is already shown.
            ProductPick? promoted = await MakeLibraryProductAsync(library, item).ConfigureAwait(true);
            if (promoted is null)
            {
                return;
            }

            if (mine != documentVersion)
            {
                return;
            }

            pick = promoted;
        }

        // A pick already covered by a section is revealed there with no catalog read.
        if (SectionHolding(pick.Uid) is { } holding)
        {
            Reveal(holding, pick.Uid);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return;
        }

        SerialProductFamily? family = await Task.Run(() => sources.ReadFamily(pick.Uid)).ConfigureAwait(true);
        if (mine != documentVersion)
        {
            return;
        }

        if (family is null)
        {
            refusal = Localiser.Text(SerialPageStringKeys.RefusedNotSerialTracked);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return;
        }

        // The pick may name a product whose family, reached another way, already has a section; it
        // is revealed instead of opened twice.
        if (SectionByMain(family.MainUid) is { } existing)
        {
            Reveal(existing, family.PickedVariantUid);
            return;
        }

        DeviceProductSectionViewModel section = AddSection(family, PreselectedOf(family), withGroup: true);
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        if (section.Groups.FirstOrDefault() is { } opened)
        {
            // A just-opened group waits for its scan.
            RequestFocus(opened, null, DeviceFocusBox.Scan, null, true);
        }
    }

    private async Task<ProductPick?> MakeLibraryProductAsync(ILibraryPicking library, LibraryPick item)
    {
        // A family pick makes all its options in one call; a family with no options makes nothing
        // and refuses silently.
        LibraryPick[] items = item.IsFamily ? [.. item.Options] : [item];
        if (items.Length == 0)
        {
            return null;
        }

        // Serial products come over without a price of their own; each unit is priced as it is
        // listed.
        IReadOnlyList<LibraryMade> made = await library.MakeAsync(items.Select(pick =>
            new LibraryMakeLine(pick.ItemUid, pick.PriceHint, pick.MrpHint, null, AllowNoPrice: true)).ToList()).ConfigureAwait(true);
        // The first successful item gives the product to pick; when none succeed, the first
        // failure text is shown, else the generic refusal.
        if (made.FirstOrDefault(each => each.ProductUid is not null)?.ProductUid is not { } productUid)
        {
            refusal = made.FirstOrDefault(each => each.FailureText.Length > 0)?.FailureText
                ?? Localiser.Text(SerialPageStringKeys.RefusedNotSerialTracked);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return null;
        }

        // The made product is picked with the first item's name, SKU and
        // base unit.
        return new ProductPick(productUid, items[0].Name, string.Empty, [], items[0].Sku, items[0].BaseUnit.Code, null, null, null, false, default);
    }

    private static PickerOption? OptionOf(SerialProductFamily family, Guid variantUid) =>
        family.Variants.Where(variant => variant.ProductUid == variantUid).Select(variant =>
            new PickerOption(variant.ProductUid, variant.Name, string.Empty, null, "", false, true, "", StatusTone.Neutral, false)).FirstOrDefault();

    private static PickerOption? PreselectedOf(SerialProductFamily family)
    {
        if (family.PickedVariantUid is not Guid picked)
        {
            return null;
        }

        return family.Variants.Where(variant => variant.ProductUid == picked).Select(variant =>
            new PickerOption(variant.ProductUid, variant.Name, string.Empty, null, "", false, true, "", StatusTone.Neutral, false)).FirstOrDefault();
    }

    private DeviceProductSectionViewModel AddSection(SerialProductFamily family, PickerOption? preselected, bool withGroup)
    {
        var section = new DeviceProductSectionViewModel(Localiser, Formatter, family)
        {
            ShowsCostInHeader = IsBought && ShowsCost,
        };
        // Every change to the section's groups is reported, including the group added just below.
        section.Groups.CollectionChanged += (_, _) => NotifyGroups(section);
        if (withGroup)
        {
            // The preselection is matched by key against this section's own options, so the group
            // holds the section's instance and not the caller's.
            PickerOption? preselectedOption = preselected is null
                ? null
                : section.VariantOptions.FirstOrDefault(each => Equals(each.Key, preselected.Key));
            section.Groups.Add(NewGroup(section, preselectedOption));
        }

        Sections.Add(section);
        return section;
    }

    private void Reveal(DeviceProductSectionViewModel section, Guid? pickedUid)
    {
        section.Unfold();

        DeviceGroupViewModel? focus = null;
        // Only a variant other than the head gets a group of its own; a head pick or a family
        // without variants just unfolds the section.
        if (section.Family.HasVariants && pickedUid is { } uid && uid != section.Family.MainUid)
        {
            focus = section.Groups.FirstOrDefault(group => group.ProductUid == uid);
            if (focus is null)
            {
                PickerOption? option = section.VariantOptions.FirstOrDefault(each => Equals(each.Key, uid));

                // The variant awaiting its first scan IS the still-empty
                // generic group (an opened group whose pick has not
                // happened yet) — reuse it instead of adding a second.
                focus = section.Groups.FirstOrDefault(group => group.ProductUid == Guid.Empty && group.Rows.Count == 0);
                if (focus is not null)
                {
                    focus.SelectedVariant = option;
                }
                else
                {
                    focus = NewGroup(section, option);
                    section.Groups.Add(focus);
                }
            }
        }

        SectionRevealed?.Invoke(this, new DeviceSectionRevealedEventArgs(section, focus, null, DeviceFocusBox.Scan, null, true));
    }

    /// <summary>
    /// Empties the batch: sections, the focus queue and any open conflict
    /// (nothing survives its batch).
    /// </summary>
    private void ClearSections()
    {
        announced.Clear();
        pending.Clear();
        conflictOwner = null;
        conflictGroup = null;
        // The conflict is released after its owner and group are dropped, so nothing keeps a
        // reference to a batch being emptied.
        conflict?.Release();
        Sections.Clear();
    }

    private string? ListedNoteOf(ProductPick pick)
    {
        DeviceProductSectionViewModel? section = SectionByMain(pick.Uid);
        if (section is null)
        {
            return null;
        }

        return Localiser.Plural(AddDevicesStringKeys.ListedNote, section.DeviceCount, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(section.DeviceCount),
        });
    }

    private DeviceGroupViewModel NewGroup(DeviceProductSectionViewModel section, PickerOption? preselected)
    {
        var group = new DeviceGroupViewModel(
            Localiser, Formatter, section.Family, section.VariantOptions, ShowsCost, DeviceFactsPolicy.AsksForPta(country()), preselected, today);
        group.Paste = new DevicePasteViewModel(Localiser, Formatter, group,
            JudgePasteAsync, AcceptPaste);
        group.IsPasteMode = IsPasteMode;
        group.RowChanged += OnRowChanged;
        group.ScanField.PropertyChanged += OnWorkTyped;
        group.Paste.PropertyChanged += OnWorkTyped;

        // A bought batch needs a cost in every group; a batch bought from a
        // customer marks its groups as such.
        group.SetCostRequired(IsBought);
        group.FromCustomer = IsBought && Buying?.IsCustomerBought == true;
        group.CostField.PropertyChanged += OnCostTyped;
        return group;
    }

    private void OnRowChanged(object sender, DeviceRowChangedEventArgs args)
    {
        if (args.Row is { } row)
        {
            if (args.Change == DeviceRowChange.Code)
            {
                // A row's queued announcement is the CURRENT code's note —
                // a changed or cleared code changes the note, so the stale
                // one is dropped.
                announced.Remove(row);
                // A changed code leaves no earlier readmit or result, and the row's state is
                // judged again from scratch.
                row.ClearReadmit();
                row.SetResult(string.Empty);
                row.SetState(IsComplete(row) ? DeviceRowState.Ready : DeviceRowState.Incomplete, IsComplete(row) ? string.Empty : IncompleteText(row), StatusTone.Neutral, null);
            }
            else if (row.State == DeviceRowState.Refused)
            {
                // A typed edit starts a new read, so the refusal is cleared.
                ClearRefusal(row);
            }
            else if (row.State == DeviceRowState.Ready)
            {
                SetReady(row);
            }

            // A fact edit is judged again only for groups bought from a customer; other groups
            // keep their state.
            if (args.Change == DeviceRowChange.Fact && row.Group.FromCustomer)
            {
                // An edited fact value reconsiders the row's
                // customer-device state.
                Reconsider(row);
            }

            row.NotifyColumns();
        }
        else if (args.Change == DeviceRowChange.Value && sender is DeviceGroupViewModel edited)
        {
            // A bulk paste edits a group's facts at once, unit by unit:
            // re-read every touched row.
            foreach (DeviceRowViewModel touched in edited.Rows)
            {
                if (touched.State == DeviceRowState.Refused)
                {
                    ClearRefusal(touched);
                }
                else if (touched.State == DeviceRowState.Ready)
                {
                    SetReady(touched);
                }

                Reconsider(touched);
                touched.NotifyColumns();
            }
        }

        Retotal();
    }

    private void OnWorkTyped(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InputField.Text))
        {
            NotifyWork();
        }
    }

    private void OnConflictToggled()
    {
        bool open = conflict?.IsOpen == true;
        // Focus moves only as the popup goes from open to closed, and only when a group asked for
        // it.
        if (conflictWasOpen && !open && conflictGroup is { } settled)
        {
            // The conflict popup settled: the group that asked for it
            // waits for its next scan.
            RequestFocus(settled, null, DeviceFocusBox.Scan, null, false);
        }

        conflictWasOpen = open;
    }

    // A row is complete when it holds a code, a serial where the group
    // needs one, no missing second code and no form slip.
    private static bool IsComplete(DeviceRowViewModel row)
    {
        if (row.Codes().Count == 0)
        {
            return false;
        }

        bool serialSatisfied = !row.Group.NeedsSerial
            || DeviceCodes.ParseMixed(row.SerialField.Text, false).Codes.Count >= 1;

        bool facts = !SecondIsMissing(row) && FormSlip(row) is null;
        return serialSatisfied && facts;
    }
}
