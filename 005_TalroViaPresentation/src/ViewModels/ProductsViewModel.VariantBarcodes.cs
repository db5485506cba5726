using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>
    /// Reconcile the new and the left-out row collections with the combinations now included
    /// or excluded, then bring the grid lines and the flags that follow them up to date.
    /// </summary>
    private void PartitionVariantRows()
    {
        // Reconciled before the grid lines are synced and the flags raised, since both read these
        // collections.
        Reconcile(NewVariantRows, VariantCombinations.Where(each => each.IsIncluded).ToList());
        Reconcile(LeftOutVariants, VariantCombinations.Where(each => each.IsExcluded).ToList());
        SyncVariantGridLines();
        Notify(nameof(HasNewVariantRows));
        Notify(nameof(HasLeftOutVariants));
        Notify(nameof(CanGenerateVariants));
    }

    /// <summary>
    /// One line summing up a spread: what generating would add, what already exists and
    /// what is left out.
    /// </summary>
    private string SummaryLine(long total, int existing, bool tooMany)
    {
        // With no combinations at all the line stays empty when variants already exist, and only
        // says there is nothing when there are none.
        if (total == 0)
        {
            return existing > 0 ? string.Empty : Localiser.Text(VariantsTabStringKeys.SummaryNothing);
        }

        if (tooMany)
        {
            return Localiser.Text(VariantsTabStringKeys.SummaryTooMany, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = total.ToString(CultureInfo.InvariantCulture) });
        }

        // The new count is taken from the reconciled new rows, not from total, so it reflects
        // combinations already dropped as existing or left out.
        List<string> each = [Localiser.Plural(VariantsTabStringKeys.SummaryNew, NewVariantRows.Count, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = NewVariantRows.Count.ToString(CultureInfo.InvariantCulture) })];
        if (existing > 0)
        {
            each.Add(Localiser.Plural(VariantsTabStringKeys.SummaryExisting, existing, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = existing.ToString(CultureInfo.InvariantCulture) }));
        }

        int leftOut = VariantCombinations.Count(each => each.IsExcluded);
        if (leftOut > 0)
        {
            each.Add(Localiser.Text(VariantsTabStringKeys.SummaryLeftOut, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = leftOut.ToString(CultureInfo.InvariantCulture) }));
        }

        return string.Join(PackSeparator, each);
    }

    /// <summary>
    /// Every combination, one chosen value per attribute — the cross-product, each
    /// combination's coordinates in the order the attributes were given.
    /// </summary>
    private static IEnumerable<IReadOnlyList<VariantCoordinate>> Combinations(IReadOnlyList<VariantAttributeViewModel> chosen)
    {
        // Seeded with one empty combination, so an empty chosen list yields exactly one empty
        // combination rather than none; each attribute then multiplies the count by its chosen
        // values, e.g. 3 sizes and 2 colours give 6. An attribute with nothing chosen empties the
        // whole result.
        List<List<VariantCoordinate>> combinations = [[]];
        foreach (VariantAttributeViewModel attribute in chosen)
        {
            List<List<VariantCoordinate>> grown = [];
            foreach (List<VariantCoordinate> held in combinations)
            {
                foreach (Guid valueUid in attribute.Chosen)
                {
                    // A fresh list per extension, so combinations that share a prefix never share
                    // storage and appending to one leaves its siblings untouched.
                    List<VariantCoordinate> extended = [.. held, new(attribute.Attribute.Uid, valueUid)];
                    grown.Add(extended);
                }
            }

            // Replaced, not appended to: after each attribute every combination is one coordinate
            // longer.
            combinations = grown;
        }

        return combinations;
    }

    /// <summary>
    /// Values with no name are dropped, so a missing value leaves no doubled separator.
    /// </summary>
    private string DescribeCombination(IReadOnlyList<VariantCoordinate> tuple) => string.Join(PackSeparator, OrderedCoordinates(tuple).Select(each => ValueOf(each.ValueUid)?.Name ?? string.Empty).Where(each => each.Length > 0));

    /// <summary>
    /// The variant's name is the product's own name, then its attribute values in attribute
    /// order, space-joined.
    /// </summary>
    private string NameOfCombination(IReadOnlyList<VariantCoordinate> tuple)
    {
        List<string> parts = [Name.Trim()];
        parts.AddRange(OrderedCoordinates(tuple).Select(each => ValueOf(each.ValueUid)?.Name ?? string.Empty).Where(each => each.Length > 0));
        // The outer Trim covers an empty product name, which would otherwise leave a leading space
        // before the first value.
        return string.Join(' ', parts).Trim();
    }

    private string SkuOfCombination(IReadOnlyList<VariantCoordinate> tuple)
    {
        string parent = Sku.Trim();
        // With no parent SKU no variant SKU is rendered; the empty string is returned instead.
        if (parent.Length == 0)
        {
            return string.Empty;
        }

        // Each value's own code segment, put together as the configured pattern says.
        IReadOnlyList<string> segments = [.. OrderedCoordinates(tuple).Select(each => ValueOf(each.ValueUid)?.Code ?? string.Empty)];
        return VariantSkuPattern.Render(variantSkuPattern(), parent, segments);
    }

    /// <summary>
    /// Coordinates of attributes missing from the order map sort last, tied by attribute uid, so
    /// naming and SKUs stay stable whatever order the tuple was built in.
    /// </summary>
    private IEnumerable<VariantCoordinate> OrderedCoordinates(IReadOnlyList<VariantCoordinate> tuple) => tuple.OrderBy(each => variantAttributeOrder.TryGetValue(each.AttributeUid, out int order) ? order : int.MaxValue).ThenBy(each => each.AttributeUid);

    private ProductAttributeValue ValueOf(Guid valueUid) => VariantAttributes.SelectMany(each => each.Values).FirstOrDefault(each => each.Value.Uid == valueUid)?.Value;

    public bool IssueVariantBarcodes
    {
        get => issueVariantBarcodes;
        set
        {
            // An unchanged value returns early so no refresh or edited mark follows a no-op set.
            if (issueVariantBarcodes == value)
            {
                return;
            }

            issueVariantBarcodes = value;
            Notify(nameof(IssueVariantBarcodes));
            RefreshVariantRows();
            NotifyEdited();
        }
    }

    public bool ShowsGiveBarcodes => VariantGrid is { WithoutBarcodeCount: > 0 } && IsWriteAllowed && !isGivingBarcodes;

    public string VariantsWithoutBarcodeText
    {
        get
        {
            VariantGridViewModel grid = VariantGrid;
            // The text is empty whenever the count is zero, so the view can bind to it directly.
            return grid is { WithoutBarcodeCount: > 0 } ? Localiser.Text(VariantsTabStringKeys.WithoutBarcode, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = VariantGrid.WithoutBarcodeCount.ToString(CultureInfo.InvariantCulture) }) : string.Empty;
        }
    }

    private void SetVariantsWithoutBarcode()
    {
        Notify(nameof(ShowsGiveBarcodes));
        Notify(nameof(VariantsWithoutBarcodeText));
    }

    /// <summary>
    /// How many barcodes this parent's own variants hold each. The read runs off the screen
    /// context and the result is written into the bound grid rows.
    /// </summary>
    private async Task RefreshVariantBarcodeCountAsync(Guid parent)
    {
        try
        {
            IReadOnlyDictionary<Guid, (string Barcode, int ExtraCount)> own = await Task.Run(() => OwnBarcodesUnder(parent)).ConfigureAwait(true);
            // The parent may have changed during the background read; a stale result is dropped
            // rather than written over another product's grid.
            if (editing == parent)
            {
                VariantGrid.ApplyBarcodes(own, IsWriteAllowed);
                SetVariantsWithoutBarcode();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (editing == parent)
            {
                // On a failed read the grid is cleared and passed false, so no barcode cell is
                // editable from data that could not be loaded.
                VariantGrid.ApplyBarcodes(new Dictionary<Guid, (string, int)>(), false);
                SetVariantsWithoutBarcode();
            }
        }
    }

    /// <summary>
    /// The first barcode each own variant holds outside its packs and the count of the
    /// rest — one query over the variants, not one per row.
    /// </summary>
    private Dictionary<Guid, (string Barcode, int ExtraCount)> OwnBarcodesUnder(Guid parent)
    {
        Dictionary<Guid, (string, int)> counts = [];
        IReadOnlyList<Product> own = products.VariantsOf(parent, false);
        if (own.Count == 0)
        {
            return counts;
        }

        // The variants' codes, read per variant off the UI thread.
        IReadOnlyDictionary<Guid, IReadOnlyList<BarcodeAssignment>> held = own.ToDictionary(each => each.Uid, each => barcodes.ForProduct(each.Uid));
        foreach (Product option in own)
        {
            if (!held.TryGetValue(option.Uid, out IReadOnlyList<BarcodeAssignment> every))
            {
                continue;
            }

            // Pack barcodes are skipped; only the variant's own codes count, the first shown and
            // the rest counted, e.g. three codes give the first plus an extra count of 2.
            string[] codes = [.. every.Where(code => !code.PackUid.HasValue).Select(code => code.Value)];
            if (codes.Length > 0)
            {
                counts[option.Uid] = (codes[0], codes.Length - 1);
            }
        }

        return counts;
    }

    /// <summary>
    /// Issue a barcode to each of the parent's variants that has none.
    /// </summary>
    public async Task<int> GiveVariantBarcodesAsync(CancellationToken cancellationToken = default)
    {
        // Without a product being edited there is no parent to issue under, so nothing is issued.
        if (editing is not Guid parent)
        {
            return 0;
        }

        IReadOnlyList<Guid> options = await Task.Run(() => OptionsWithoutBarcode(parent), cancellationToken).ConfigureAwait(true);
        return await IssueBarcodesToAsync(parent, options, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The refusal, if any, for the barcodes typed into the tab: a new combination's from its
    /// row, a saved variant's from its edited cell — checked before anything is saved.
    /// </summary>
    private async Task<string> RefusalForTypedBarcodesAsync(CancellationToken cancellationToken)
    {
        List<(string Barcode, Guid? Uid)> wanted =
        [
            .. NewVariantRows.Where(each => each.BarcodeText.Trim().Length > 0).Select(each => (each.BarcodeText.Trim(), (Guid?)null)),
            .. VariantGrid.BarcodeEdits.Where(each => each.Typed.Length > 0).Select(each => (each.Typed, (Guid?)each.Variant))
        ];
        if (wanted.Count == 0)
        {
            return null;
        }

        // One code typed twice in this tab would clash once both rows are saved, so it is
        // refused before any of them is.
        string duplicated = wanted.GroupBy(each => each.Barcode, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicated != null)
        {
            return Localiser.Text(VariantsTabStringKeys.BarcodeTwice, new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = duplicated });
        }

        (Guid Product, string Name)? holder = await Task.Run<(Guid Product, string Name)?>(() =>
        {
            foreach ((string barcode, Guid? excluded) in wanted)
            {
                (Guid Product, string Name)? held = HolderOf(barcode);
                // A code already held by the very variant whose cell is being edited is not a
                // clash with itself.
                if (held is { } found && found.Product != excluded)
                {
                    return found;
                }
            }

            return null;
        }, cancellationToken).ConfigureAwait(true);
        return holder is { } at
            ? Localiser.Text(ProductsStringKeys.RefusedBarcodeTaken, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = at.Name })
            : null;
    }

    /// <summary>
    /// Saving the barcode cells: a typed code is assigned, a replaced or cleared one removed.
    /// Assigned first, so a row whose code was swapped for another holds the new one already
    /// when the old one is removed. A refusal stops only that row's change.
    /// </summary>
    private async Task<int> SaveBarcodeEditsAsync(Guid parent, CancellationToken cancellationToken)
    {
        IReadOnlyList<(Guid Variant, string Name, string Held, string Typed)> changes = VariantGrid.BarcodeEdits;
        if (changes.Count == 0)
        {
            return 0;
        }

        UserActor actor = actors.BeginActionAs();
        int saved = 0;
        foreach ((Guid variant, _, string held, string typed) in changes)
        {
            // The new code is assigned before the old one is removed; if assignment fails the old
            // code is kept and the row is skipped.
            if (typed.Length > 0)
            {
                GuardedOutcome<CatalogEditOutcome> outcome = await administration.AssignBarcode.InvokeAsync(actor, new(variant, typed, 1), cancellationToken).ConfigureAwait(true);
                if (!BarcodeWasAssigned(outcome))
                {
                    notifier.Warning(outcome.Result.Verdict == CatalogEditVerdict.BarcodeTaken
                        ? Localiser.Text(ProductsStringKeys.RefusedBarcodeTaken, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = outcome.Result.ConflictingProductName })
                        : Localiser.Text(VariantsTabStringKeys.BarcodesNotGiven));
                    stagedVariantsFailed = true;
                    continue;
                }
            }

            // Removal only happens when the held code actually changed; an unchanged cell removes
            // nothing.
            if (held.Length > 0 && !string.Equals(held, typed, StringComparison.Ordinal) && !BarcodeWasAssigned(await administration.RemoveBarcode.InvokeAsync(actor, new(variant, held, 1), cancellationToken).ConfigureAwait(true)))
            {
                stagedVariantsFailed = true;
                continue;
            }

            saved++;
        }

        if (saved > 0)
        {
            notifier.Info(Localiser.Text(VariantsTabStringKeys.BarcodesSaved, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = saved.ToString(CultureInfo.InvariantCulture) }));
        }

        // Counts are reloaded even when nothing saved, so the grid reflects what the store now
        // holds.
        await RefreshVariantBarcodeCountAsync(parent).ConfigureAwait(true);
        return saved;
    }

    /// <summary>
    /// Issue barcodes to the variants that were staged for one, then clear the staging.
    /// </summary>
    private async Task<int> GiveStagedBarcodesAsync(Guid parent, CancellationToken cancellationToken)
    {
        IReadOnlyList<Guid> options = [.. VariantGrid.StagedBarcodes];
        if (options.Count == 0)
        {
            return 0;
        }

        int given = await IssueBarcodesToAsync(parent, options, cancellationToken).ConfigureAwait(true);
        // Staging is cleared even if issuing stopped early.
        VariantGrid.ClearStagedBarcodes();
        return given;
    }

    /// <summary>
    /// Issue a barcode to each given variant: through the generate verb where an issue prefix
    /// is set, else a free random code assigned to it. The first refusal stops the batch.
    /// </summary>
    private async Task<int> IssueBarcodesToAsync(Guid parent, IReadOnlyList<Guid> uids, CancellationToken cancellationToken)
    {
        // A second call while a batch is running gives 0 at once.
        if (isGivingBarcodes || uids.Count == 0)
        {
            return 0;
        }

        // A second click cannot start it again while it runs.
        isGivingBarcodes = true;
        Notify(nameof(ShowsGiveBarcodes));
        int given = 0;
        try
        {
            // One action for the whole batch.
            UserActor actor = actors.BeginActionAs();
            // Codes issued in this batch are remembered so two variants in one run cannot be drawn
            // the same random code before either is stored.
            HashSet<string> issued = new(StringComparer.Ordinal);
            foreach (Guid uid in uids)
            {
                // The prefix is read each time round, so a change mid-batch applies to the
                // following variants.
                if (barcodeIssuePrefix().Trim().Length > 0)
                {
                    if (!BarcodeWasAssigned(await administration.GenerateBarcode.InvokeAsync(actor, new(uid, barcodeIssuePrefix()), cancellationToken).ConfigureAwait(true)))
                    {
                        break;
                    }

                    given++;
                    continue;
                }

                string code = await Task.Run(() => FreeRandomBarcode(issued), cancellationToken).ConfigureAwait(true);
                // No free random code could be found; the rest of the batch is abandoned.
                if (code is null)
                {
                    break;
                }

                if (!BarcodeWasAssigned(await administration.AssignBarcode.InvokeAsync(actor, new(uid, code, 1), cancellationToken).ConfigureAwait(true)))
                {
                    break;
                }

                given++;
            }
        }
        finally
        {
            // Reset in finally so a failure or cancellation never leaves the button hidden.
            isGivingBarcodes = false;
            Notify(nameof(ShowsGiveBarcodes));
        }

        // The flag is cleared and ShowsGiveBarcodes raised above; the refresh below raises it
        // again with the new counts.
        if (given > 0)
        {
            notifier.Info(Localiser.Text(VariantsTabStringKeys.BarcodesGiven, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = given.ToString(CultureInfo.InvariantCulture) }));
        }
        else
        {
            notifier.Warning(Localiser.Text(VariantsTabStringKeys.BarcodesNotGiven));
        }

        await RefreshVariantBarcodeCountAsync(parent).ConfigureAwait(true);
        return given;
    }

    /// <summary>
    /// The variants that hold no barcode of their own; pack barcodes do not count.
    /// </summary>
    private IReadOnlyList<Guid> OptionsWithoutBarcode(Guid parent)
    {
        IReadOnlyList<Product> all = products.VariantsOf(parent, false);
        IReadOnlyDictionary<Guid, IReadOnlyList<BarcodeAssignment>> held = all.ToDictionary(each => each.Uid, each => barcodes.ForProduct(each.Uid));
        // A variant whose codes are all pack barcodes counts as having none of its own.
        return [.. all.Where(each => !held.TryGetValue(each.Uid, out IReadOnlyList<BarcodeAssignment> codes) || codes.All(code => code.PackUid.HasValue)).Select(each => each.Uid)];
    }
}
