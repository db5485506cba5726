using System.Globalization;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
    /// <summary>
    /// Repaints the reorder unit picker, its refusal and the packs hint.
    /// </summary>
    private void NotifyReorderUnit()
    {
        Notify(nameof(ShowsReorderUnit));
        Notify(nameof(ReorderUnit));
        Notify(nameof(ReorderUnitRefusal));
        Notify(nameof(HasReorderUnitRefusal));
        NotifyReorderPacksHint();
    }

    /// <summary>
    /// Picks the unit of the reorder boxes: the coarsest held pack level every stored figure divides into whole packs of,
    /// else the product's own unit when the figures land on it exactly, else base units.
    /// </summary>
    /// <param name="held">The figures the board already stores for the row.</param>
    private void ChooseReorderUnitFor(ReplenishmentLevels held)
    {
        Unit? unit = reorderProductUnit;

        // Without the product's unit or any held pack level there is nothing to choose between,
        // and the choice is left untouched.
        if (unit is null || reorderLevelsHeld.Count == 0)
        {
            return;
        }

        Quantity[] figures = [held.Minimum, held.ReorderPoint, held.ReorderQuantity];

        // All-zero figures fit every unit equally, so the unit already chosen is left as it is.
        if (figures.All(static figure => figure.ScaledUnits == 0))
        {
            return;
        }

        // Coarsest level first, so the first level every figure divides into wins. With figures of
        // 24, 48 and 12 pieces, a level of 12 is picked over a level of 6.
        foreach (PackLevel level in reorderLevelsHeld.OrderByDescending(static each => each.Factor))
        {
            if (PackLevel.TryGetRootFactor(level.Factor, unit, out long root))
            {
                // The size of one pack in stored units: quantities are kept scaled by a million,
                // so a root factor of 12 gives 12_000_000 per pack.
                long size = root * 1_000_000L;

                // All three figures must land on whole packs, zero included, or this level is
                // passed over for a finer one.
                if (!figures.Any(figure => figure.ScaledUnits % size != 0))
                {
                    // The chosen option is matched by the level's Uid, so ReorderUnits must hold
                    // an entry for every held level, or First throws.
                    reorderUnit = ReorderUnits.First(option => option.Level?.Uid == level.Uid);
                    ReorderPoint = (held.ReorderPoint.ScaledUnits / size).ToString(CultureInfo.InvariantCulture);
                    ReorderQuantity = (held.ReorderQuantity.ScaledUnits / size).ToString(CultureInfo.InvariantCulture);
                    LowStockQuantity = (held.Minimum.ScaledUnits / size).ToString(CultureInfo.InvariantCulture);
                    NotifyReorderUnit();
                    return;
                }
            }
        }

        PackEntryOption? ownUnit = ReorderUnits.FirstOrDefault(static option => option.IsOwnUnit);

        if (ownUnit is not null)
        {
            // All three figures must convert, or none of the boxes are rewritten; a partial switch
            // would mix units across boxes.
            if (TryReorderFromBase(held.ReorderPoint, ownUnit, unit, out string point)
                && TryReorderFromBase(held.ReorderQuantity, ownUnit, unit, out string quantity)
                && TryReorderFromBase(held.Minimum, ownUnit, unit, out string low))
            {
                reorderUnit = ownUnit;
                ReorderPoint = point;
                ReorderQuantity = quantity;
                LowStockQuantity = low;
            }
            else
            {
                // The own unit did not fit every figure, so the boxes fall back to the plain base
                // unit option. This First throws if that option is missing from ReorderUnits.
                reorderUnit = ReorderUnits.First(static option => option.Level is null && !option.IsOwnUnit);
            }

            NotifyReorderUnit();
        }
    }

    /// <summary>
    /// Changes the reorder pattern's unit, setting the boxes by that level exactly — or keeping base units and refusing
    /// when a box does not land on whole pieces of it.
    /// </summary>
    /// <param name="target">The chosen unit — a pack level, the product's own unit, or the base unit.</param>
    private void ChangeReorderUnit(PackEntryOption target)
    {
        // A refusal left over from the last attempt is cleared first, so a change that succeeds
        // shows none.
        reorderUnitRefusal = string.Empty;

        Unit? unit = reorderProductUnit;

        // A target that is not one of the offered options, or a product with no unit, is taken as
        // given, with no conversion.
        if (unit is null || !ReorderUnits.Contains(target))
        {
            reorderUnit = target;
            NotifyReorderUnit();
            return;
        }

        string[] boxes = [ReorderPoint, ReorderQuantity, LowStockQuantity];
        string[] scaled = new string[boxes.Length];
        List<string> stranded = new();

        for (int each = 0; each < boxes.Length; each++)
        {
            // Each box starts as its own text, so a box skipped below comes through the change
            // unchanged.
            scaled[each] = boxes[each];

            // An empty or unreadable box, or one that does not convert from the current unit,
            // keeps its text and takes no part in the refusal.
            if (boxes[each].Length == 0 || !TryReadLevelValue(boxes[each], out decimal figure)
                || !TryReorderToBase(figure, reorderUnit, unit, out Quantity stored))
            {
                continue;
            }

            // The base unit always accepts a stored quantity, so only a pack level or the own unit
            // can strand a figure.
            if (target.Level is null && !target.IsOwnUnit)
            {
                scaled[each] = Formatter.Editable(stored);
            }
            else if (!TryReorderFromBase(stored, target, unit, out string shown))
            {
                stranded.Add(Formatter.QuantityPlain(stored));
            }
            else
            {
                scaled[each] = shown;
            }
        }

        // One figure that does not land on whole packs refuses the change entirely: the unit and
        // all three boxes stay as they were, and only the refusal text changes.
        if (stranded.Count > 0)
        {
            reorderUnitRefusal = Localiser.Text(
                ProductsStringKeys.ReorderUnitNotWhole,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["figures"] = string.Join(PackSeparator, stranded),
                    ["unit"] = ReorderWords().Words(target.Level?.UnitCode ?? unit.Code, singular: false),
                });
            NotifyReorderUnit();
            return;
        }

        reorderUnit = target;
        // The backing fields are written directly, so the boxes are not re-parsed in the old unit
        // while the unit moves. Each name is notified by hand after that.
        reorderPoint = scaled[0];
        reorderQuantity = scaled[1];
        lowStockQuantity = scaled[2];
        Notify(nameof(ReorderPoint));
        Notify(nameof(ReorderQuantity));
        Notify(nameof(LowStockQuantity));
        NotifyReorderUnit();
    }

    /// <summary>
    /// Reads the open reorder boxes back as base units — only while a pack level or the product's own unit is chosen, as a hint.
    /// </summary>
    /// <returns>The hint line, or empty when no answer would help.</returns>
    private string ComposeReorderPacksHint()
    {
        // The hint only has something to add while a pack level or the own unit is in use. In base
        // units the boxes already show base units.
        if (reorderUnit is not { } mode || (mode.Level is null && !mode.IsOwnUnit) || reorderProductUnit is not { } unit || !ShowsReorderUnit)
        {
            return string.Empty;
        }

        if (LowStockQuantity.Length == 0 && ReorderPoint.Length == 0 && ReorderQuantity.Length == 0)
        {
            return string.Empty;
        }

        List<string> parts = new(3);

        foreach (string box in new[] { LowStockQuantity, ReorderPoint, ReorderQuantity })
        {
            // An empty box reads as zero base units, so all three positions stay in the line in a
            // fixed order: low stock, reorder point, reorder quantity.
            if (box.Length == 0)
            {
                parts.Add(Formatter.QuantityPlain(Quantity.Zero(unit.BaseUnit)));
                continue;
            }

            // A single unreadable or unconvertible box drops the whole hint, rather than showing a
            // line with a gap in it.
            if (!TryReadLevelValue(box, out decimal scaled) || !TryReorderToBase(scaled, mode, unit, out Quantity base_))
            {
                return string.Empty;
            }

            parts.Add(Formatter.QuantityPlain(base_));
        }

        return Localiser.Text(
                ProductsStringKeys.ReorderPacksHint,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["unit"] = ReorderWords().Words(unit.BaseUnit.Code, singular: false),
                    ["values"] = string.Join(PackSeparator, parts),
                });
    }

    /// <summary>The Distribute stock window; null until the host wires it.</summary>
    public DistributeStockViewModel? Distribute { get; private set; }

    /// <summary>
    /// Wires the Distribute stock window; the banner and the dialog stay out of sight until this runs.
    /// </summary>
    /// <param name="services">The seller reads and order save the window needs.</param>
    public void AttachDistribution(DistributeStockServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Distribute = new DistributeStockViewModel(Localiser, Formatter, services);

        Distribute.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DistributeStockViewModel.IsOpen))
            {
                Notify(nameof(IsDistributeDialogOpen));
                // The general dialog flag is notified as well, since it depends on this window
                // being open.
                Notify(nameof(IsDialogOpen));
            }
        };

        Distribute.StockChanged += (_, _) =>
        {
            // Stock changes while no product is open update nothing.
            if (editing is { } saved)
            {
                // Runs without an await, so the banner re-read and the grid reload do not wait on
                // each other.
                RefreshDistributeBannerAsync(saved, false);
                VariantGrid?.Load(saved);
            }
        };
    }

    /// <summary>
    /// True while the Distribute stock window is open.
    /// </summary>
    public bool IsDistributeDialogOpen => Distribute is { IsOpen: true };

    /// <summary>
    /// True while the banner has text to show.
    /// </summary>
    public bool ShowsDistributeBanner => DistributeBannerText.Length > 0;

    /// <summary>
    /// The affordance's own words.
    /// </summary>
    public string DistributeBannerAction
        => Localiser.Text(DistributeStockStringKeys.BannerAction);

    /// <summary>
    /// Opens the dialog itself, on the product in the fields.
    /// </summary>
    public void OpenDistributeStock()
    {
        if (Distribute is not null && editing is { } productUid)
        {
            // Fire and forget; the window's IsOpen change reaches the screen through the
            // PropertyChanged hook wired in AttachDistribution.
            _ = Distribute.OpenAsync(productUid);
        }
    }

    /// <summary>Drops the reading and its version, so an answer already arriving lands on nothing.</summary>
    private void ClearDistributeBanner()
    {
        // Bumping the version is what makes an answer already on its way fail the check in
        // RefreshDistributeBannerAsync.
        bannerVersion++;
        DistributeBannerText = string.Empty;
        Notify(nameof(DistributeBannerText));
        Notify(nameof(ShowsDistributeBanner));
    }

    /// <summary>Reads the banner text for the product, and opens the window when asked and there is text to show.</summary>
    /// <param name="productUid">The product the banner is for.</param>
    /// <param name="openWhenLeft">True on the load that opens the screen.</param>
    private async Task RefreshDistributeBannerAsync(Guid productUid, bool openWhenLeft)
    {
        if (Distribute is not { } window)
        {
            return;
        }

        // Every refresh and every clear takes a new version. An answer is only applied if no later
        // request has started and the same product is still open.
        int version = ++bannerVersion;
        string text = await window.BannerAsync(productUid).ConfigureAwait(true);

        // The await can outlast a product switch or a clear, so a late answer for an earlier
        // product is dropped here.
        if (version != bannerVersion || editing != productUid)
        {
            return;
        }

        DistributeBannerText = text;
        Notify(nameof(DistributeBannerText));
        Notify(nameof(ShowsDistributeBanner));
        Notify(nameof(DistributeBannerAction));

        if (openWhenLeft && text.Length > 0)
        {
            await window.OpenAsync(productUid).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// True while the filter strip has something to narrow: two attributes or more, or more rows than one page holds.
    /// </summary>
    public bool ShowsVariantFilter => VariantFilterGroups.Count > 0 && (VariantFilterGroups.Count >= 2 || variantGridUnfiltered.Count > VariantGridPageSize);

    /// <summary>True while any attribute has at least one value ticked, narrowing every list below.</summary>
    public bool HasActiveVariantFilter => activeVariantFilter.Count > 0;

    /// <summary>True while the strip has wording to show — a filter that matched nothing calls that out.</summary>
    public bool HasVariantFilterSummary => HasActiveVariantFilter && VariantFilterSummary.Length > 0;

    /// <summary>True while a typed figure sits outside the narrowing.</summary>
    public bool HasVariantFilterHiddenNote => variantFilterHiddenEdits > 0;

    /// <summary>
    /// A chip's tick changed: its group repaints and the list narrows again.
    /// </summary>
    /// <param name="chip">The chip tapped.</param>
    private void OnVariantFilterChipToggled(VariantFilterChipViewModel chip)
    {
        if (chip.IsOn)
        {
            variantFilterOn.Add(chip.ValueUid);
        }
        else
        {
            variantFilterOn.Remove(chip.ValueUid);
        }

        if (variantFilterGroups.TryGetValue(chip.AttributeUid, out VariantFilterGroupViewModel? group))
        {
            group.NotifyAll();
        }

        FilterChanged();
    }

    /// <summary>
    /// An attribute's <c>All</c> was chosen: its value chips clear silently, and the screen changes once.
    /// </summary>
    /// <param name="group">The attribute's own chosen state.</param>
    private void OnVariantFilterAllChosen(VariantFilterGroupViewModel group)
    {
        // Chips are cleared silently, so the list narrows once at the end rather than once per
        // chip.
        bool moved = false;

        foreach (VariantFilterChipViewModel chip in group.Chips)
        {
            if (chip.IsOn)
            {
                moved = true;
                variantFilterOn.Remove(chip.ValueUid);
                chip.SetSilently(false);
            }
        }

        group.NotifyAll();

        // Choosing All on a group with nothing ticked leaves the list and its page alone.
        if (moved)
        {
            FilterChanged();
        }
    }

    /// <summary>
    /// Ticks every value off across every attribute, showing every row again.
    /// </summary>
    public void ClearVariantFilter()
    {
        // Nothing ticked and nothing active means the list is already whole, and the page is kept.
        if (variantFilterOn.Count == 0 && activeVariantFilter.Count == 0)
        {
            return;
        }

        variantFilterOn.Clear();

        foreach (VariantFilterChipViewModel chip in variantFilterChips.Values)
        {
            chip.SetSilently(false);
        }

        foreach (VariantFilterGroupViewModel group in VariantFilterGroups)
        {
            group.NotifyAll();
        }

        FilterChanged();
    }

    /// <summary>Re-asks every consumer of the narrowing, and returns to the list's first page.</summary>
    private void FilterChanged()
    {
        RebuildActiveVariantFilter();
        // Any change to the narrowing goes back to the first page, since the old page may no
        // longer exist.
        variantGridPage = 0;
        ShowVariantGridPage();
    }

    /// <summary>
    /// Derives the narrowing from the ticked chips. An attribute with nothing ticked contributes nothing.
    /// </summary>
    private void RebuildActiveVariantFilter()
    {
        Dictionary<Guid, HashSet<Guid>> active = new();

        foreach (VariantFilterGroupViewModel group in VariantFilterGroups)
        {
            HashSet<Guid>? chosen = null;

            foreach (VariantFilterChipViewModel chip in group.Chips)
            {
                if (chip.IsOn)
                {
                    (chosen ??= new HashSet<Guid>()).Add(chip.ValueUid);
                }
            }

            if (chosen is not null)
            {
                active[group.AttributeUid] = chosen;
            }
        }

        // A new dictionary is swapped in rather than the old one cleared, so a reader holding the
        // old one never sees it half-built.
        activeVariantFilter = active;
    }

    /// <summary>
    /// A row's combination of values — the two shapes the list holds, read as one.
    /// </summary>
    /// <param name="line">A row in <see cref="variantGridUnfiltered"/>.</param>
    private static IReadOnlyList<VariantCoordinate> CoordinatesOf(object line)
        => line switch
        {
            VariantCombinationViewModel combination => combination.Coordinates,
            VariantGridRowViewModel row => row.Coordinates,
            _ => Array.Empty<VariantCoordinate>(),
        };

    /// <summary>True when both lists hold the same rows in the same order — reference equality, only ever row for row.</summary>
    /// <param name="before">The lines in view before the recomputation.</param>
    /// <param name="after">The computed lines.</param>
    private static bool SameLines(List<object> before, List<object> after)
    {
        if (before.Count != after.Count)
        {
            return false;
        }

        for (int each = 0; each < before.Count; each++)
        {
            if (!ReferenceEquals(before[each], after[each]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the attribute groups from the values on the grid, leaving out an attribute that offers fewer than two
    /// values. Groups and chips already made are reused, so their ticks survive.
    /// </summary>
    private void RefreshVariantFilterGroups()
    {
        Dictionary<Guid, HashSet<Guid>> onOffer = new();

        foreach (object line in variantGridUnfiltered)
        {
            foreach (VariantCoordinate coordinate in CoordinatesOf(line))
            {
                if (!onOffer.TryGetValue(coordinate.AttributeUid, out HashSet<Guid>? values))
                {
                    onOffer[coordinate.AttributeUid] = values = new HashSet<Guid>();
                }

                values.Add(coordinate.ValueUid);
            }
        }

        List<VariantFilterGroupViewModel> groups = new();

        foreach (VariantAttributeViewModel attribute in VariantCards)
        {
            // Offered values come from the rows themselves, so an attribute whose rows carry a
            // single value gets no group even when the card lists more.
            if (!onOffer.TryGetValue(attribute.Attribute.Uid, out HashSet<Guid>? offered) || offered.Count < 2)
            {
                // An attribute of one value narrows nothing.
                continue;
            }

            if (!variantFilterGroups.TryGetValue(attribute.Attribute.Uid, out VariantFilterGroupViewModel? group))
            {
                group = new VariantFilterGroupViewModel(attribute.Attribute.Uid, attribute.Name, OnVariantFilterAllChosen);
                variantFilterGroups[attribute.Attribute.Uid] = group;
            }

            group.SetAllLabel(VariantWords.FilterAll);

            List<VariantFilterChipViewModel> chips = new();

            foreach (VariantValueViewModel value in attribute.Values)
            {
                if (!offered.Contains(value.Value.Uid))
                {
                    continue;
                }

                // Chips are kept by value Uid across rebuilds. A new chip starts with its
                // remembered tick, so a value that comes back after leaving the grid is still
                // ticked.
                if (!variantFilterChips.TryGetValue(value.Value.Uid, out VariantFilterChipViewModel? chip))
                {
                    chip = new VariantFilterChipViewModel(
                        attribute.Attribute.Uid,
                        value.Value.Uid,
                        value.Name,
                        OnVariantFilterChipToggled);
                    chip.SetSilently(variantFilterOn.Contains(value.Value.Uid));
                    variantFilterChips[value.Value.Uid] = chip;
                }

                chips.Add(chip);
            }

            Reconcile(group.Chips, chips);
            groups.Add(group);
        }

        Reconcile(VariantFilterGroups, groups);

        foreach (VariantFilterGroupViewModel refreshed in VariantFilterGroups)
        {
            refreshed.NotifyAll();
        }

        // Chips that dropped out of every group can no longer narrow, so the narrowing is rebuilt
        // from what is now shown.
        RebuildActiveVariantFilter();
    }

    /// <summary>Takes the screen back to nothing — a product being opened, or the editor reset or closed.</summary>
    /// <param name="productUid">The product being opened.</param>
    private void ResetVariantFilter(Guid productUid)
    {
        variantFilterProduct = productUid;
        variantFilterStale = true;
        variantFilterOn.Clear();
        variantFilterGroups.Clear();
        variantFilterChips.Clear();
        VariantFilterGroups.Clear();
        activeVariantFilter = new Dictionary<Guid, HashSet<Guid>>();
        variantFilterHiddenEdits = 0;
        VariantFilterSummary = string.Empty;
        VariantFilterHiddenNote = string.Empty;
        variantBulkPrice = string.Empty;
        variantBulkMinPrice = string.Empty;
        variantBulkCost = string.Empty;
        Notify(nameof(VariantBulkPrice));
        Notify(nameof(VariantBulkMinPrice));
        Notify(nameof(VariantBulkCost));
    }

    /// <summary>
    /// True while a row's values satisfy every attribute's narrowing — it has a ticked value in each narrowed attribute.
    /// Always true with nothing ticked.
    /// </summary>
    /// <param name="line">A row in <see cref="variantGridUnfiltered"/>.</param>
    private bool MatchesVariantFilter(object line)
    {
        if (activeVariantFilter.Count == 0)
        {
            return true;
        }

        IReadOnlyList<VariantCoordinate> coordinates = CoordinatesOf(line);

        // Attributes are joined with AND and the values within one attribute with OR. Ticking red
        // and blue for colour and small for size keeps red-small and blue-small.
        foreach ((Guid attribute, HashSet<Guid> chosen) in activeVariantFilter)
        {
            bool found = false;

            // A row with no value for a narrowed attribute fails that attribute, and so fails the
            // filter.
            for (int each = 0; each < coordinates.Count; each++)
            {
                if (coordinates[each].AttributeUid == attribute && chosen.Contains(coordinates[each].ValueUid))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True while a row holds a figure the shop typed — what the filter note counts.
    /// </summary>
    /// <param name="line">A row in <see cref="variantGridUnfiltered"/>.</param>
    private static bool HasTypedEdits(object line)
        => line switch
        {
            VariantGridRowViewModel row => row.HasChanged || row.HasBarcodeChanged,
            VariantCombinationViewModel combination => combination.PriceTyped || combination.CostTyped || combination.MinPriceTyped || combination.BarcodeText.Trim().Length > 0,
            _ => false,
        };

    /// <summary>
    /// Shows only the slice the shop is reading. The full list stays in memory so typed rows survive paging and narrowing.
    /// </summary>
    private void ShowVariantGridPage()
    {
        int hidden = 0;

        // With no narrowing, the full list itself is shared rather than copied.
        if (activeVariantFilter.Count == 0)
        {
            variantGridAll = variantGridUnfiltered;
        }
        else
        {
            List<object> kept = new();

            foreach (object line in variantGridUnfiltered)
            {
                if (MatchesVariantFilter(line))
                {
                    kept.Add(line);
                }
                else if (HasTypedEdits(line))
                {
                    hidden++;
                }
            }

            variantGridAll = kept;
        }

        // Clamps into range after the list shrinks. This relies on VariantGridPageCount being at
        // least one, since Math.Clamp throws when the maximum is below the minimum.
        variantGridPage = Math.Clamp(variantGridPage, 0, VariantGridPageCount - 1);
        List<object> page = new();
        page.AddRange(variantGridAll.Skip(variantGridPage * VariantGridPageSize).Take(VariantGridPageSize));
        IReadOnlyList<object> shown = page;
        // Reconcile keeps row objects that are still shown, so their edit state and bindings stay
        // in place across pages.
        Reconcile(VariantGridLines, shown);
        variantFilterHiddenEdits = hidden;
        VariantFilterSummary = SummariseVariantFilter();
        VariantFilterHiddenNote = hidden > 0
            ? Localiser.Text(
                VariantsTabStringKeys.FilterHiddenEdits,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(hidden) })
            : string.Empty;
        Notify(nameof(HasVariantGridLines));
        NotifyVariantGridPager();
        Notify(nameof(ShowsVariantFilter));
        Notify(nameof(HasActiveVariantFilter));
        Notify(nameof(VariantFilterSummary));
        Notify(nameof(HasVariantFilterSummary));
        Notify(nameof(VariantFilterHiddenNote));
        Notify(nameof(HasVariantFilterHiddenNote));
        Notify(nameof(ShowsVariantBulkSet));
        Notify(nameof(VariantBulkApplyLabel));
        Notify(nameof(CanApplyVariantBulk));
    }

    /// <summary>The strip's count line — how many rows the narrowing let through, against how many the product holds.</summary>
    private string SummariseVariantFilter()
        => activeVariantFilter.Count == 0
            ? string.Empty
            : Localiser.Text(
                variantGridAll.Count == 0 ? VariantsTabStringKeys.FilterNone : VariantsTabStringKeys.FilterShowing,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["shown"] = Formatter.Count(variantGridAll.Count),
                    ["total"] = Formatter.Count(variantGridUnfiltered.Count),
                });

    /// <summary>
    /// The existing rows the narrowing leaves showing. Null while no narrowing is on.
    /// </summary>
    private List<VariantGridRowViewModel>? ShownExistingRows()
        => activeVariantFilter.Count == 0 ? null : variantGridAll.OfType<VariantGridRowViewModel>().ToList();

    /// <summary>True while the strip shows and the user may write.</summary>
    public bool ShowsVariantBulkSet => ShowsVariantFilter && IsWriteAllowed;

    /// <summary>What the set writes to every row the filter leaves showing; empty writes nothing.</summary>
    public string VariantBulkPrice
    {
        get => variantBulkPrice;
        set => SetBulkBox(ref variantBulkPrice, value, nameof(VariantBulkPrice));
    }

    /// <summary>What it writes to the grid's minimum; it counts only while the grid shows costs.</summary>
    public string VariantBulkMinPrice
    {
        get => variantBulkMinPrice;
        set => SetBulkBox(ref variantBulkMinPrice, value, nameof(VariantBulkMinPrice));
    }

    /// <summary>What it writes to the grid's cost; it counts only while the grid shows costs.</summary>
    public string VariantBulkCost
    {
        get => variantBulkCost;
        set => SetBulkBox(ref variantBulkCost, value, nameof(VariantBulkCost));
    }

    /// <summary>One of the set's boxes changing, and the set's own switch with it.</summary>
    /// <param name="field">The box.</param>
    /// <param name="value">What it now holds.</param>
    /// <param name="name">The box's binding path.</param>
    private void SetBulkBox(ref string field, string? value, string name)
    {
        // Null from a binding is stored as empty, so the comparison and the Trim checks never see
        // null.
        string typed = value ?? string.Empty;

        if (string.Equals(field, typed, StringComparison.Ordinal))
        {
            return;
        }

        field = typed;
        Notify(name);
        Notify(nameof(CanApplyVariantBulk));
    }

    /// <summary>The button's own words, with the count of rows shown.</summary>
    public string VariantBulkApplyLabel
        => Localiser.Text(
            VariantsTabStringKeys.BulkApply,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(variantGridAll.Count) });

    /// <summary>True while something is typed and something is shown to receive it — nothing follows a typo in a hidden box.</summary>
    public bool CanApplyVariantBulk
        => variantGridAll.Count > 0 &&
           (variantBulkPrice.Trim().Length > 0
            || (VariantGrid.ShowsCost && (variantBulkMinPrice.Trim().Length > 0 || variantBulkCost.Trim().Length > 0)));

    /// <summary>The set; a figure that will not read refuses the whole push.</summary>
    public void ApplyVariantBulk()
    {
        if (!IsWriteAllowed)
        {
            return;
        }

        // The cost boxes are not read at all while costs are hidden, so a bad value in them cannot
        // block the set.
        bool costs = VariantGrid.ShowsCost;
        string? price = ReadBulkAmount(variantBulkPrice, out bool badPrice);
        string? min = null;
        string? cost = null;
        bool badMin = false;
        bool badCost = false;

        if (costs)
        {
            min = ReadBulkAmount(variantBulkMinPrice, out badMin);
            cost = ReadBulkAmount(variantBulkCost, out badCost);
        }

        // A bad figure in any box stops the whole set, so no row gets half the values.
        if (badPrice || badMin || badCost)
        {
            notifier.Warning(Localiser.Text(VariantsTabStringKeys.BulkInvalid));
            return;
        }

        if (price is null && min is null && cost is null)
        {
            notifier.Info(Localiser.Text(VariantsTabStringKeys.BulkNothing));
            return;
        }

        List<object> shown = variantGridAll;
        int count = shown.Count;

        if (count == 0)
        {
            return;
        }

        List<VariantGridRowViewModel> existing = shown.OfType<VariantGridRowViewModel>().ToList();
        List<VariantCombinationViewModel> generated = shown.OfType<VariantCombinationViewModel>().ToList();
        // Rows that already exist are set through the grid. Generated combinations are set one by
        // one below.
        VariantGrid.SetCells(existing, price, min, cost);

        if (generated.Count > 0)
        {
            // Change notices are held back while the combinations are written, so
            // OnVariantRowChanged runs once at the end. The finally lifts the hold even if a
            // setter throws.
            suppressVariantRowChanged = true;

            try
            {
                foreach (VariantCombinationViewModel combination in generated)
                {
                    if (price is not null)
                    {
                        combination.Price = price;
                    }

                    if (min is not null)
                    {
                        combination.MinPrice = min;
                    }

                    if (cost is not null)
                    {
                        combination.Cost = cost;
                    }
                }
            }
            finally
            {
                suppressVariantRowChanged = false;
            }

            OnVariantRowChanged();
        }

        // Clearing goes through the setters, so the boxes and CanApplyVariantBulk repaint.
        VariantBulkPrice = string.Empty;
        VariantBulkMinPrice = string.Empty;
        VariantBulkCost = string.Empty;
        notifier.Info(Localiser.Text(
            VariantsTabStringKeys.BulkDone,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(count) }));
    }

    /// <summary>The grid's own panel; null until the host attaches it.</summary>
    public VariantGridViewModel? VariantGrid { get; private set; }

    /// <summary>
    /// Wires the variant reads, the generate operation and the SKU pattern source.
    /// </summary>
    /// <param name="variants">The attribute reads.</param>
    /// <param name="variantGeneration">The generate operation.</param>
    /// <param name="variantSkuPattern">The edited SKU pattern, read at generation time.</param>
    public void AttachVariantEngine(
        IVariantStore variants,
        GenerateVariantsOperation variantGeneration,
        Func<string> variantSkuPattern)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(variantGeneration);
        ArgumentNullException.ThrowIfNull(variantSkuPattern);
        this.variants = variants;
        this.variantGeneration = variantGeneration;
        this.variantSkuPattern = variantSkuPattern;
    }

    /// <summary>
    /// Wires the grid's own lines into the screen: a keystroke there re-checks the barcode switch and tells the host the
    /// product was edited, and a reload syncs the shown lines and their barcodes.
    /// </summary>
    /// <param name="grid">The grid assembled beside the screen.</param>
    public void AttachVariantGrid(VariantGridViewModel grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        VariantGrid = grid;
        grid.SetRowWords(VariantWords);
        grid.RowEdited += (_, _) =>
        {
            Notify(nameof(ShowsGiveBarcodes));
            Notify(nameof(VariantsWithoutBarcodeText));
            NotifyEdited();
        };
        grid.RowsReloaded += (_, _) =>
        {
            SyncVariantGridLines();
            // A reload (after an adjust or a share-out) reads the rows afresh, without their barcodes.
            if (editing is { } parent && !editingIsVariant)
            {
                _ = RefreshVariantBarcodeCountAsync(parent);
            }
        };
    }

    /// <summary>
    /// Wires the shop-wide attribute and value saves the vocabulary maker calls, and builds the maker.
    /// </summary>
    /// <param name="attributes">Names a new or renamed attribute.</param>
    /// <param name="values">Names a new or renamed value.</param>
    public void AttachVariantVocabulary(SaveAttributeOperation attributes, SaveAttributeValueOperation values)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(values);
        saveVariantAttribute = attributes;
        saveVariantAttributeValue = values;
        variantValueMaker = new VariantValueMaker(
            () => actors.BeginActionAs(),
            values,
            notifier,
            Localiser,
            () => CanMakeVariantVocabulary,
            run =>
            {
                // Ticks made inside the maker's run are batched. The finally clears the flag even
                // if the run throws.
                batchingVariantTicks = true;

                try
                {
                    run();
                }
                finally
                {
                    batchingVariantTicks = false;
                }
            },
            false);
        variantValueMaker.Made += (_, _) =>
        {
            // Order matters: the chooser and cards must take in the new vocabulary before the
            // combinations are rebuilt from them.
            SyncVariantChooser();
            SyncVariantCards();
            RebuildVariantCombinations();
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>The variants tab's localised words.</summary>
    public VariantTabWords VariantWords { get; private set; }

    /// <summary>True while there are new variant rows.</summary>
    public bool HasNewVariantRows => NewVariantRows.Count > 0;

    /// <summary>True while some variants are left out.</summary>
    public bool HasLeftOutVariants => LeftOutVariants.Count > 0;

    /// <summary>True while the product has attribute cards.</summary>
    public bool HasVariantCards => VariantCards.Count > 0;

    /// <summary>True while the shop has any attributes to choose from.</summary>
    public bool HasShopAttributes => VariantAttributes.Count > 0;

    /// <summary>The attribute chooser shows while the shop has attributes and none is being made.</summary>
    public bool ShowsAttributeChooser => HasShopAttributes && !isMakingAttribute;

    /// <summary>The first-attribute form shows while the shop has none and may make one.</summary>
    public bool ShowsFirstAttributeForm => !HasShopAttributes && CanMakeVariantVocabulary;

    /// <summary>True while an attribute form shows, first or further.</summary>
    public bool ShowsNewAttributeForm => isMakingAttribute || ShowsFirstAttributeForm;

    /// <summary>The attribute form's heading.</summary>
    public string NewAttributeHeading
        => HasShopAttributes
            ? Localiser.Text(VariantsTabStringKeys.NewAttributeTitle)
            : Localiser.Text(VariantsTabStringKeys.FirstAttributeTitle);
}
