/*
 * Keeps the tick selection, a dictionary from item uid to LibrarySelectedItem that survives paging
 * and new searches. Ticks come from row checkboxes, option rows, select-page, select-all and
 * scans, and every pick is stored through Keep. Keep stamps an increasing sequence so that
 * NextBatch hands out the oldest picks first. A family is held together with the set of its ticked
 * option uids, and it is dropped once that set is empty. Each change ends in SelectionChanged,
 * which recounts, drops the attempt key and announces the dependent properties. SyncTick and
 * MarkAllRows bring the row checkboxes back in line with the dictionary.
 */
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.Library;

public sealed partial class CatalogueLibraryPageViewModel
{
    public bool IsSelecting => selecting;

    /// <summary>What Select All covers: everything the filters match that this page can take.</summary>
    public int SelectableTotal => selectableTotal;

    /// <summary>The table's tick-all control.</summary>
    public ITableSelection RowSelection => rowSelection ??= new TableSelection(
        count: () => selectedProducts,
        canSelect: () => IsReady && !selecting && !IsAddRunning && !IsAnyDialogOpen,
        selectPage: () => KeptPageRefresh.RunAsync(() => SelectThisPageAsync(lifetime.Token)),
        selectAll: () => KeptPageRefresh.RunAsync(() => SelectAllMatchesAsync(lifetime.Token)),
        deselect: ClearSelection);

    public int SelectedCount => selectedProducts;

    public bool HasSelection => selection.Count > 0;

    /// <summary>Whether the status line is showing, by either running job.</summary>
    public bool ShowsBarStatus => selecting || IsAddRunning;

    /// <summary>
    /// While selecting, the label counts items processed against the total. Otherwise it shows the
    /// add's label, or nothing when no job runs.
    /// </summary>
    public string BarLabel => selecting
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.BarSelecting, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["done"] = services.Formatter.Count(selectingDone),
            ["total"] = services.Formatter.Count(selectingTotal),
        })
        : IsAddRunning ? AddBarLabel : string.Empty;

    /// <summary>
    /// Example: selecting with 300 of 1200 done gives 0.25. A total of 0 gives 0.
    /// </summary>
    public double BarValue => selecting
        ? (selectingTotal > 0 ? Math.Clamp(selectingDone / (double)selectingTotal, 0d, 1d) : 0d)
        : IsAddRunning ? AddBarValue : 0d;

    /// <summary>
    /// Select-all starts with a total of 0, which keeps the bar indeterminate until
    /// SelectItemsAsync sets the real total.
    /// </summary>
    public bool BarIsIndeterminate => selecting ? selectingTotal <= 0 : IsAddRunning && AddBarIsIndeterminate;

    /// <summary>
    /// Progress text and detail belong to the add only. While selecting they stay empty.
    /// </summary>
    public string BarProgressText => !selecting && IsAddRunning ? AddBarProgressText : string.Empty;

    public string BarDetail => !selecting && IsAddRunning ? AddBarDetail : string.Empty;

    /// <summary>Whether products may be added here.</summary>
    public bool CanCreateProducts => services.CanCreateProducts();

    public bool ShowsNoCreateNote => !CanCreateProducts;

    /// <summary>
    /// HasSelection counts held entries, so a family with ticked options is enough to enable Add.
    /// </summary>
    public bool CanAddSelected => HasSelection && !selecting && !IsAddRunning && CanCreateProducts;

    /// <summary>
    /// 1000 matches the cap in NextBatch. Above it, the label names the first 1000 of the total
    /// ticked.
    /// </summary>
    public string AddLabel => selectedProducts <= 1000
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.BarImport, CountArgs(selectedProducts))
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.BarImportFirst,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["limit"] = services.Formatter.Count(1000),
                ["count"] = services.Formatter.Count(selectedProducts),
            });

    public bool CanAddAllResults => selectableTotal > 0 && !selecting && !IsAddRunning && CanCreateProducts;

    /// <summary>
    /// The same cap of 1000 that ConfirmAddAllAsync applies to its expected count.
    /// </summary>
    public string AddAllLabel => selectableTotal <= 1000
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.BarAddAll, CountArgs(selectableTotal))
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.BarAddAllFirst,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["limit"] = services.Formatter.Count(1000),
                ["count"] = services.Formatter.Count(selectableTotal),
            });

    public bool ShowsDelete => HasSelection && services.CanDeleteItems();

    /// <summary>
    /// Counts held entries, so a family counts once however many of its options are ticked.
    /// </summary>
    public string DeleteLabel => services.Localiser.Text(CatalogueLibraryPageStringKeys.BarDelete, CountArgs(selection.Count));

    private void ResolveSelection()
    {
        NotifySelection();
    }

    private void NotifySelectAll()
    {
        Notify(nameof(SelectableTotal));
        Notify(nameof(CanAddAllResults));
        Notify(nameof(AddAllLabel));
        rowSelection?.Changed();
    }

    private void NotifySelection()
    {
        NotifySelectAll();
        Notify(nameof(IsSelecting));
        Notify(nameof(SelectedCount));
        Notify(nameof(HasSelection));
        Notify(nameof(ShowsBarStatus));
        NotifyBar();
        Notify(nameof(CanCreateProducts));
        Notify(nameof(ShowsNoCreateNote));
        Notify(nameof(CanAddSelected));
        Notify(nameof(AddLabel));
        Notify(nameof(ShowsDelete));
        Notify(nameof(DeleteLabel));
    }

    private string FilterKey()
    {
        // Key that pairs with addAllKey. It changes when the trimmed search, the source uid or
        // either chosen list changes. The in-shop chip is not part of it.
        return string.Join('|', searchText.Trim(), selectedSource?.Uid.ToString() ?? string.Empty,
            string.Join('\u001F', chosenCategories), string.Join('\u001F', chosenBrands));
    }

    /// <summary>A change to what is ticked, so the count, the caption and Add reflect it at once.</summary>
    private void SelectionChanged()
    {
        // Like the delete count, a held family counts as one product.
        selectedProducts = selection.Count;
        NewAttempt();
        NotifySelection();
    }

    private void Keep(LibrarySelectedItem item)
    {
        // Keeping a uid that is already held replaces the entry and gives it a new, later
        // sequence, which moves it to the back of the batch order.
        item.Sequence = ++selectionSequence;
        selection[item.Item.Uid] = item;
    }

    /// <summary>The next slice of the accumulated pick, oldest first.</summary>
    /// <remarks>Oldest first is kept: this ordering is the contract a batch passes.</remarks>
    private AddAllSelection[] NextBatch()
    {
        // Example: with 1500 held, the 1000 with the lowest sequence go now and the other 500 wait
        // for the next press.
        return [.. selection.Values
            .OrderBy(held => held.Sequence)
            .Take(1000)
            .Select(each => each.ToPick())];
    }

    private void OnRowTicked(LibraryRowViewModel row, bool value)
    {
        // Option rows are handled separately because their tick changes a family's ticked set, not
        // the selection directly.
        if (row.IsVariantLine)
        {
            OnVariantTicked(row, value);
            return;
        }

        if (!value)
        {
            // Unticking a family row also clears the ticks on its option rows.
            selection.Remove(row.Item.Uid);
            SyncVariantTicks(row);
            SelectionChanged();
            return;
        }

        // A single product is complete in itself; no question is asked of it.
        if (!row.Item.IsFamily)
        {
            Keep(new LibrarySelectedItem(row.Item, []));
            SelectionChanged();
            return;
        }

        // A family row means everything this family holds.
        KeptPageRefresh.RunAsync(() => SelectFamilyRowAsync(row, lifetime.Token));
    }

    /// <summary>
    /// Reads the family's options through the cache, ticks every available one and keeps the
    /// family. When none are available, the row is unticked again and the user is told it is
    /// already in the shop. A cancellation leaves nothing kept.
    /// </summary>
    private async Task SelectFamilyRowAsync(LibraryRowViewModel row, CancellationToken cancellationToken)
    {
        try
        {
            var options = await OptionsOfAsync(row.Item.Uid, cancellationToken).ConfigureAwait(true);
            if (!row.IsTicked)
            {
                // Switched off while the options were being read; nothing was kept.
                return;
            }
            var held = new LibrarySelectedItem(row.Item, options);
            // Only available options are ticked. Unavailable ones stay in the held option list
            // without a tick.
            held.Ticked.UnionWith(options.Where(option => option.Available).Select(option => option.ItemUid));
            if (held.Ticked.Count == 0)
            {
                row.SetTicked(false);
                services.Notifier.Info(services.Localiser.Text(CatalogueLibraryPageStringKeys.ScanInShop,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = row.Name }));
                return;
            }
            Keep(held);
            SyncVariantTicks(row);
            SelectionChanged();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Ticking an option of a family that is not yet held keeps the family with only that option
    /// ticked. Unticking the last option drops the family. Either way, the family row's tick then
    /// follows whether the family is still held.
    /// </summary>
    private void OnVariantTicked(LibraryRowViewModel variant, bool value)
    {
        var family = variant.Family;
        var familyUid = family.Item.Uid;
        if (value)
        {
            if (!selection.TryGetValue(familyUid, out var held))
            {
                // The first option of a family not yet held: it is kept with the options already read.
                held = new LibrarySelectedItem(family.Item,
                    familyFacts.TryGetValue(familyUid, out var facts) ? facts : []);
                Keep(held);
            }
            held.Ticked.Add(variant.OptionUid);
        }
        else if (selection.TryGetValue(familyUid, out var held2))
        {
            held2.Ticked.Remove(variant.OptionUid);
            if (held2.Ticked.Count == 0)
            {
                // No options left means no family line.
                selection.Remove(familyUid);
            }
        }
        family.SetTicked(selection.ContainsKey(familyUid));
        SelectionChanged();
    }

    /// <summary>A family row's options, read once and kept until the library is read again.</summary>
    private async Task<IReadOnlyList<LibraryOptionFacts>> OptionsOfAsync(Guid itemUid, CancellationToken cancellationToken)
    {
        // A cache hit returns at once. LoadAsync and RefreshAfterChangeAsync clear familyFacts
        // after each library refresh.
        if (familyFacts.TryGetValue(itemUid, out var cached))
        {
            return cached;
        }
        var delivered = await Task.Run(() => services.ReadFacts([itemUid], cancellationToken), cancellationToken).ConfigureAwait(true);
        // A family that the read did not return is cached as having no options, so it is not read
        // again until the next refresh.
        var options = delivered.TryGetValue(itemUid, out var facts) ? facts.Options : [];
        familyFacts[itemUid] = options;
        return options;
    }

    private void SyncTick(LibraryRowViewModel row)
    {
        // An option row is ticked when its option uid is in its family's ticked set. Any other row
        // is ticked when its own uid is held.
        row.SetTicked(row.IsVariantLine
            ? selection.TryGetValue(row.Family.Item.Uid, out var held) && held.Ticked.Contains(row.OptionUid)
            : selection.ContainsKey(row.Item.Uid));
    }

    private void SyncVariantTicks(LibraryRowViewModel family)
    {
        // A family whose options were never read has no option rows to update.
        if (family.Variants is null)
        {
            return;
        }
        foreach (var variant in family.Variants)
        {
            SyncTick(variant);
        }
    }

    /// <summary>Bring every row's tick in line with the selection.</summary>
    private void MarkAllRows()
    {
        foreach (var row in Rows)
        {
            SyncTick(row);
        }
    }

    /// <summary>
    /// Remove what has been made from the selection, wherever it lay, leaving what was refused
    /// behind ticked so it can be read and corrected rather than lost.
    /// </summary>
    private void RemoveMade(HashSet<Guid> madeItems)
    {
        // Iterates over a copy because entries are removed in the loop. A single item goes when
        // its uid was made. A family loses each made option uid and goes when none stays ticked.
        // Example: a family with options A and B ticked, where A was made, stays held with B
        // ticked.
        foreach (var held in selection.Values.ToArray())
        {
            if (!held.Item.IsFamily)
            {
                if (madeItems.Contains(held.Item.Uid))
                {
                    selection.Remove(held.Item.Uid);
                }
                continue;
            }

            held.Ticked.RemoveWhere(madeItems.Contains);
            if (held.Ticked.Count == 0)
            {
                selection.Remove(held.Item.Uid);
            }
        }

        MarkAllRows();
        SelectionChanged();
    }

    public void ClearSelection()
    {
        // With nothing held, it returns without announcing anything or clearing the attempt key.
        if (selection.Count == 0)
        {
            return;
        }
        selection.Clear();
        MarkAllRows();
        SelectionChanged();
    }

    /// <summary>Select every item the filters match, however many pages that is.</summary>
    public async Task SelectAllMatchesAsync(CancellationToken cancellationToken = default)
    {
        if (!IsReady || selecting || IsAnyDialogOpen || IsAddRunning)
        {
            return;
        }

        // A total of 0 keeps the bar indeterminate while the match list is read.
        selecting = true;
        selectingDone = 0;
        selectingTotal = 0;
        NotifySelection();

        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            // Same request shape as the add: the current query, source and filters, restricted to
            // items not in the shop.
            var request = BuildRequest(0, 1, LibraryInShopFilter.NotInShop);
            var delivered = await Task.Run(() => services.SelectMatches(request, linked.Token), linked.Token).ConfigureAwait(true);

            if (delivered.Verdict != GuardVerdict.Executed || delivered.Result is null)
            {
                services.Notifier.Danger(RefusalOf(delivered.Verdict));
                return;
            }

            // Rows with a parent and discontinued items are left out, so only top-level items that
            // can still be added are selected.
            var matches = delivered.Result.Where(match => match.ParentUid is null && !match.Discontinued).ToArray();
            if (matches.Length == 0)
            {
                services.Notifier.Info(Words["addall_nothing"]);
                return;
            }
            // Only what is not already ticked.
            await SelectItemsAsync(matches.Where(match => !selection.ContainsKey(match.Uid)).ToArray(), linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Whatever was kept before the failure stays kept, because SelectItemsAsync changes
            // the selection only at its end.
            services.Notifier.Danger(Words["result_not_done"]);
        }
        finally
        {
            selecting = false;
            NotifySelection();
        }
    }

    /// <summary>Tick every row on this page that is not already ticked.</summary>
    public async Task SelectThisPageAsync(CancellationToken cancellationToken = default)
    {
        if (!IsReady || selecting || IsAnyDialogOpen || IsAddRunning)
        {
            return;
        }
        // Only top-level rows that can be ticked and are not yet held. Option lines are skipped.
        var missing = Rows.Where(row => !row.IsVariantLine && row.CanTick && !selection.ContainsKey(row.Item.Uid)).Select(row => row.Item).ToArray();
        if (missing.Length == 0)
        {
            return;
        }

        selecting = true;
        selectingDone = 0;
        // The count is known up front, so the bar is determinate from the start.
        selectingTotal = missing.Length;
        NotifySelection();
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            await SelectItemsAsync(missing, linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            services.Notifier.Danger(Words["result_not_done"]);
        }
        finally
        {
            selecting = false;
            NotifySelection();
        }
    }

    /// <summary>
    /// Builds the entries without touching the selection until the end. Single items are ready at
    /// once. Families are read in slices of SelectBatch, their available options are ticked, and
    /// families with none available are dropped. Progress counts the single items first, then each
    /// family slice as it lands. A cancellation between slices keeps nothing.
    /// </summary>
    private async Task SelectItemsAsync(LibraryItem[] missing, CancellationToken cancellationToken)
    {
        if (missing.Length == 0)
        {
            return;
        }

        // Families' options are read in batches; single products need nothing read.
        var built = new List<LibrarySelectedItem>(missing.Length);
        selectingTotal = missing.Length;
        foreach (var item in missing.Where(match => !match.IsFamily))
        {
            built.Add(new LibrarySelectedItem(item, []));
        }
        selectingDone = built.Count;
        NotifyBar();
        var families = missing.Where(match => match.IsFamily).ToArray();
        var at = 0;
        while (at < families.Length)
        {
            // Example: 1200 families give the slices 0..500, 500..1000 and 1000..1200.
            var batch = families[at..Math.Min(at + SelectBatch, families.Length)];
            var delivered = await Task.Run(() => services.ReadFacts([.. batch.Select(item => item.Uid)], cancellationToken), cancellationToken).ConfigureAwait(true);
            foreach (var item in batch)
            {
                var options = delivered.TryGetValue(item.Uid, out var facts) ? facts.Options : [];
                familyFacts[item.Uid] = options;
                var held = new LibrarySelectedItem(item, options);
                held.Ticked.UnionWith(options.Where(option => option.Available).Select(option => option.ItemUid));
                if (held.Ticked.Count > 0)
                {
                    built.Add(held);
                }
            }
            // Single items count as done from the start. Example: 300 single items and 1200
            // families give 1500 - 1200 + 1000 = 1300 done after the second slice.
            selectingDone = missing.Length - families.Length + Math.Min(at + SelectBatch, families.Length);
            NotifyBar();
            at += SelectBatch;
        }
        // TryAdd keeps the first entry for a uid, so a uid repeated in the input is held once.
        var assembled = new Dictionary<Guid, LibrarySelectedItem>();
        foreach (var item in built)
        {
            assembled.TryAdd(item.Item.Uid, item);
        }
        // Kept in the order the items came, so the sequence numbers follow it.
        foreach (var match in missing)
        {
            // Remove ensures that a repeated uid is kept only once. Families dropped for having no
            // available options are absent here and are skipped.
            if (assembled.Remove(match.Uid, out var held))
            {
                Keep(held);
            }
        }
        MarkAllRows();
        SelectionChanged();
    }
}
