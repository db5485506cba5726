using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
    private string FreeRandomBarcode(HashSet<string> issued)
    {
        // Each try draws a fresh in-store code; it must be unknown to the barcode store and not
        // already issued in this run, where Add also reserves it.
        for (var attempt = 0; attempt < RandomBarcodeAttempts; attempt++)
        {
            var candidate = NewRandomBarcode(InStorePrefix);
            if (barcodes.Find(candidate) is null && issued.Add(candidate))
            {
                return candidate;
            }
        }

        // After RandomBarcodeAttempts draws all taken, the caller gets null and has to cope with
        // no code.
        return null;   // the digits kept coming up taken
    }

    /// <summary>
    /// Make every combination of the chosen values that is not written already,
    /// and leave them in the grid with the Variants tab's prices and minimums.
    /// The work happens in <see cref="GenerateVariantsForAsync"/>.
    /// </summary>
    public async System.Threading.Tasks.Task<CatalogEditVerdict> GenerateVariantsAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (editing is not { } parent || !ShowsVariants)
        {
            return GuardRefused;
        }

        return await GenerateVariantsForAsync(parent, cancellationToken);
    }

    private async System.Threading.Tasks.Task<CatalogEditVerdict> GenerateVariantsForAsync(
        Guid parent, System.Threading.CancellationToken cancellationToken)
    {
        // Only attributes on the product with at least one chosen value take part; an attribute
        // with none chosen would multiply the combinations to zero.
        var attributes = VariantAttributes
            .Where(each => each.IsOnProduct && each.Chosen.Count > 0)
            .Select(each => new AttributeChoice(each.Attribute.Uid, each.Chosen))
            .ToList();

        // Excluded combinations go by coordinates so the generator skips them even though their
        // values are chosen.
        var excluded = VariantCombinations
            .Where(each => each.IsExcluded)
            .Select(each => each.Coordinates)
            .ToList();

        // The numbers the Variants tab took for the rows that were not in the
        // database when it generated.
        var levels = NewVariantRows
            .Where(each => each.Key.Length > 0)
            .ToDictionary(
                each => each.Key,
                each => new NewVariantStart(
                    each.Minimum, each.ReorderPoint, each.ReorderQuantity,
                    each.PriceTyped ? each.Price : null,
                    each.CostTyped ? each.Cost : null,
                    each.MinPriceTyped ? each.MinPrice : null),
                StringComparer.Ordinal);

        // A typed barcode rides along with the new variant.
        var barcodesByKey = NewVariantRows
            .Where(each => each.Key.Length > 0 && each.BarcodeText.Trim().Length > 0)
            .ToDictionary(
                each => each.Key, each => each.BarcodeText.Trim(), StringComparer.Ordinal);

        // What the variants take out of stock, keyed the way the rows are. Only
        // read when the desk splits stock.
        var stockByKey = SplitsStock
            ? NewVariantRows
                .Where(each => each.Key.Length > 0)
                .ToDictionary(each => each.Key, each => StockTyped(each.StockText),
                    StringComparer.Ordinal)
            : null;

        // The request goes through the guard like every other write.
        var outcome = await variantGeneration.InvokeAsync(actors.BeginActionAs(), new GenerateVariantsRequest(
            parent, attributes, excluded, variantSkuPattern(),
            issueVariantBarcodes, barcodeIssuePrefix(),
            barcodesByKey, stockByKey), cancellationToken);

        // Any guard refusal reloads the page and reports Refused, whatever the generation itself
        // would have said; no grid, lock or banner work follows.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Refresh();
            return GuardRefused;
        }

        var describe = DescribeOutcome(outcome.Result);
        // Saved and NothingChanged both count as success for the notice; SkuTaken, StockMoved and
        // the rest are shown as warnings.
        var done = outcome.Result.Verdict is CatalogEditVerdict.Applied or CatalogEditVerdict.NoChange;
        if (done)
        {
            notifier.Info(describe);
        }
        else
        {
            notifier.Warning(describe);
        }

        // Only a save changes the grid, the locks and the known keys; NothingChanged leaves them
        // as they were.
        if (outcome.Result.Verdict == CatalogEditVerdict.Applied)
        {
            // New rows are started at the levels typed on the Variants tab, keyed by combination;
            // without new rows a plain reload is enough.
            if (outcome.Result.Created > 0)
            {
                await VariantGrid.StartNewVariantsAtLevelsAsync(parent, levels, cancellationToken);
            }
            else
            {
                VariantGrid.Load(parent);
            }

            // Included combinations are recorded as existing so the next rebuild does not offer
            // them as new again.
            foreach (var chosen in VariantCombinations.Where(each => each.IsIncluded))
            {
                existingVariantKeys.Add(chosen.Key);
            }

            // Locking each value ticks its attribute, which would rebuild the
            // combinations once per locked value; hold that back and do it once
            // after the whole list is done.
            batchingVariantTicks = true;
            try
            {
                foreach (var attribute in VariantAttributes.Where(each => each.IsOnProduct))
                {
                    foreach (var value in attribute.Values.Where(each => each.IsChosen && !each.IsLocked))
                    {
                        value.Lock();
                    }
                }
            }
            finally
            {
                batchingVariantTicks = false;
            }

            // The per-key rows were the staged new variants; they are written now, and clearing
            // them lets the rebuild start fresh.
            variantRowsByKey.Clear();
            SyncVariantCards();
            RebuildVariantCombinations();
            Changed?.Invoke(this, System.EventArgs.Empty);
            // Not awaited, so the count refreshes without holding up the rest of the page update.
            RefreshVariantBarcodeCountAsync(parent);

            if (outcome.Result.Created > 0)
            {
                // Stock that could not be handed to the variants without an
                // adjustment stays where it was, and the user is told so.
                if (outcome.Result.StockLeftForWantOfAdjust)
                {
                    notifier.Warning(Localiser.Text(DistributeStockStringKeys.NeedsAdjust));
                }

                // The distribute prompt is offered only when stock could be handed over; after the
                // adjust warning it is shown without asking again.
                RefreshDistributeBannerAsync(parent, openWhenLeft: !outcome.Result.StockLeftForWantOfAdjust);
            }
        }

        Refresh();

        return outcome.Result.Verdict;
    }

    private string DescribeOutcome(VariantOutcome outcome) => outcome.Verdict switch
    {
        CatalogEditVerdict.SkuTaken when outcome.CollidingSkus.Count > 0
            => Localiser.Text(ProductsStringKeys.VariantsSkuTaken, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sku"] = outcome.CollidingSkus[0].Sku,
                ["product"] = outcome.CollidingSkus[0].HeldByName,
                ["count"] = outcome.CollidingSkus.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }),

        _ when outcome.StockLeftForWantOfAdjust
            => Localiser.Text(VariantsTabStringKeys.StockNotDistributed),

        _ => outcome.Created == 0
            ? Localiser.Text(ProductsStringKeys.VariantsNothingNew)
            : outcome.BarcodesIssued > 0
                ? Localiser.Plural(VariantsTabStringKeys.CreatedWithBarcodes, outcome.Created, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = outcome.Created.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["issued"] = outcome.BarcodesIssued.ToString(System.Globalization.CultureInfo.InvariantCulture),
                })
                : Localiser.Plural(ProductsStringKeys.VariantsCreated, outcome.Created, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = outcome.Created.ToString(System.Globalization.CultureInfo.InvariantCulture),
                }),
    };

    /// <summary>
    /// Everything the Variants tab has on it: the stock check and the typed
    /// barcodes first, then the grid's confirmed edits, the new variants, and
    /// the staged barcodes last.
    /// </summary>
    private async System.Threading.Tasks.Task SaveVariantsTabAsync(
        Guid parentUid, bool newRows, bool gridEdits, bool barcodesPlanned,
        System.Threading.CancellationToken cancellationToken)
    {
        stagedVariantsFailed = false;

        // The stock check runs only when new rows are being made, since only they take a share of
        // stock.
        if (newRows && !StockIsFullyGiven())
        {
            // Checked before a single row is written.
            notifier.Warning(Localiser.Text(VariantsTabStringKeys.StockNotDistributed));
            stagedVariantsFailed = true;
            return;
        }

        // Before anything is written.
        var issue = await RefusalForTypedBarcodesAsync(cancellationToken);
        if (issue is not null)
        {
            notifier.Warning(issue);
            stagedVariantsFailed = true;
            return;
        }

        // Names, prices and minimums first, so the rows generated next carry
        // the levels the grid just put in.
        if (gridEdits && editing is not null)
        {
            await VariantGrid.SaveConfirmedAsync(cancellationToken);
            // A save that passed the guard can still refuse single rows; any refused row marks the
            // tab failed, but the steps that follow still run.
            if (VariantGrid.LastVerdict != GuardVerdict.Executed || VariantGrid.LastResult.Refusals.Count > 0)
            {
                notifier.Warning(VariantGrid.Status);
                stagedVariantsFailed = true;
            }
        }

        if (newRows)
        {
            var starter = await GenerateVariantsForAsync(parentUid, cancellationToken);
            // Joined with |= so a grid save that failed earlier stays marked failed even when
            // generation succeeds; figures the new rows could not start at stay typed on the grid.
            stagedVariantsFailed |= (starter != CatalogEditVerdict.Applied
                && starter != CatalogEditVerdict.NoChange) || VariantGrid.HasEdits;
        }

        // And the staged barcodes after those: they may belong to a variant
        // just created, which needs the row to exist first.
        if (barcodesPlanned && editing is not null)
        {
            // Edits to saved codes go before the staged codes are given out, which may land on
            // variants created just above.
            await SaveBarcodeEditsAsync(parentUid, cancellationToken);
            await GiveStagedBarcodesAsync(parentUid, cancellationToken);
        }
    }

    /// <summary>
    /// Load the grid, then settle the page, but only for the newest load.
    /// A failed load still settles the page.
    /// </summary>
    private async System.Threading.Tasks.Task LoadVariantGridAsync(
        Guid productUid, Guid target, int version)
    {
        try
        {
            // The grid is handed the same version test, so it can drop its own results once a
            // newer load has begun.
            await VariantGrid.LoadAsync(target, isCurrent: () => version == variantLoadVersion);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The grid keeps what it had; the page is settled below regardless.
        }
        // Settled only when no later load has started since; a stale load that failed or finished
        // late must not overwrite the page the newest load is filling.
        if (version == variantLoadVersion)
        {
            FinishVariantLoad(productUid);
        }
    }

    /// <summary>
    /// What follows a finished grid load: the options, the grid lines, the
    /// baseline, and for a parent product its barcode count and stock banner.
    /// </summary>
    private void FinishVariantLoad(Guid productUid)
    {
        LoadVariantOptions(productUid);
        variantFilterStale = true;
        SyncVariantGridLines();
        SettleBaselineAfterVariantLoad();
        if (productUid != Guid.Empty && !editingIsVariant)
        {
            RefreshVariantBarcodeCountAsync(productUid);
            RefreshDistributeBannerAsync(productUid, openWhenLeft: false);
        }
    }

    /// <summary>
    /// The "New attribute" label, empty when the user may not make attributes.
    /// </summary>
    public string NewAttributeAction => CanMakeVariantVocabulary ? VariantWords.NewAttribute : string.Empty;

    public string VariantsFillDownKey => PageKeys.Label(SalesCommand.VariantsFillDown);

    public bool CanManageOptionsHere => HasShopAttributes && CanManageOptions;

    /// <summary>
    /// Whether the new attribute form is open.
    /// </summary>
    public bool IsNewAttributeDialogOpen => isMakingAttribute;

    /// <summary>
    /// Whether the button and the list show at all.
    /// </summary>
    public bool ShowsAddAttribute => HasShopAttributes || CanMakeVariantVocabulary;

    /// <summary>
    /// Put the current name, SKU and prices on each variant row this VM created.
    /// </summary>
    private void RefreshVariantRows()
    {
        foreach (var row in variantRowsByKey.Values)
        {
            row.Update(
                NameOfCombination(row.Coordinates),
                SkuOfCombination(row.Coordinates),
                Price,
                Cost,
                VariantGrid.ShowsCost,
                VariantGrid.ShowsLevels,
                VariantWords,
                MinSellingPrice);
            // Each row follows the current choice of issuing barcodes to variants.
            row.SetBarcodePlan(issueVariantBarcodes);
        }
    }

    /// <summary>
    /// Create the attribute the form holds, and every value it lists, and put
    /// it on the product with all its values ticked. A value that fails is
    /// named rather than stopping the others, and the form is cleared.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> CreateVariantAttributeAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (!CanMakeVariantVocabulary)
        {
            return false;
        }

        // A value still being typed is taken in as if Enter had been pressed.
        CommitNewAttributeToken();

        var name = NewAttributeName.Trim();
        if (name.Length == 0)
        {
            newAttributeProblem = Localiser.Text(VariantsTabStringKeys.NameRequired);
            NotifyAttributeForm();
            return false;
        }

        // An attribute with this name is already listed: put that one on the
        // product rather than making a second.
        var existingFamily = VariantAttributes.FirstOrDefault(
            each => string.Equals(each.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existingFamily is not null)
        {
            existingFamily.IsOnProduct = true;
            CancelNewVariantAttribute();
            notifier.Info(Localiser.Text(VariantsTabStringKeys.AttributeAlreadyThere, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = existingFamily.Name,
            }));
            return true;
        }

        var labelRefusal = NewAttributeLabelProblem();
        // A null or empty answer both mean the labels are acceptable.
        if (labelRefusal is not null && labelRefusal.Length > 0)
        {
            newAttributeValuesProblem = labelRefusal;
            NotifyAttributeForm();
            return false;
        }

        var actor = actors.BeginActionAs();
        var valueNames = NewAttributeValues.ToArray();
        // Placed after the highest order known, so 0, 3 and 4 give 5; with none known it starts at
        // 0.
        var attributeOrder = variantAttributeOrder.Count == 0
            ? 0 : variantAttributeOrder.Values.Max() + 1;
        // Copied to locals so the pool thread keeps using the operations taken here even if the
        // fields change.
        var saveAttribute = saveVariantAttribute;
        var saveValue = saveVariantAttributeValue;

        // Pushed to a pool thread so the saves do not hold up the page.
        var made = await System.Threading.Tasks.Task.Run(
            async () => await MakeAttributeAsync(
                actor, saveAttribute, saveValue, name, valueNames, attributeOrder, cancellationToken)
                .ConfigureAwait(false),
            cancellationToken).ConfigureAwait(true);
        if (made.Attribute is not { } attribute)
        {
            newAttributeProblem = made.Refused
                ? Localiser.Text(ProductsStringKeys.RefusedNotPermitted)
                : Localiser.Text(VariantsTabStringKeys.WriteFailed);
            NotifyAttributeForm();
            return false;
        }

        variantAttributeOrder[attribute.Uid] = attribute.DisplayOrder;

        var family = new VariantAttributeViewModel(attribute, made.Values, OnVariantTickChanged);
        // Ticked from the start, every value of it, in one change.
        batchingVariantTicks = true;
        try
        {
            family.IsOnProduct = true;
            foreach (var value in family.Values)
            {
                value.IsChosen = true;
            }
        }
        finally
        {
            batchingVariantTicks = false;
        }

        VariantAttributes.Add(family);
        VariantsStatus = ExistingVariantsSentence();
        Notify(nameof(VariantsStatus));

        isMakingAttribute = false;
        newAttributeName = string.Empty;
        newAttributeTyped = string.Empty;
        newAttributeProblem = string.Empty;
        NewAttributeValues.Clear();
        ResetNewAttributeEntry();

        SyncVariantChooser();
        SyncVariantCards();
        RebuildVariantCombinations();
        NotifyAttributeForm();

        if (made.Missed.Count > 0)
        {
            notifier.Warning(Localiser.Text(VariantsTabStringKeys.AttributeMadeWithGaps,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = attribute.Name,
                    ["values"] = string.Join(", ", made.Missed),
                }));
        }
        else
        {
            notifier.Info(Localiser.Plural(VariantsTabStringKeys.AttributeMade, made.Values.Count,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = attribute.Name,
                    ["count"] = made.Values.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                }));
        }

        // Tells the view to look at the page again.
        Changed?.Invoke(this, System.EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Open (or close) the value box under one attribute's card. Closing it
    /// clears what was typed.
    /// </summary>
    public void ToggleVariantValueBox(VariantAttributeViewModel attribute, bool open)
    {
        // Closing is allowed without the right to make values, so a box opened earlier can still
        // be shut.
        ArgumentNullException.ThrowIfNull(attribute);

        // A box is not opened for a user who may not create values; closing
        // one stays allowed.
        if (open && !CanMakeVariantVocabulary)
        {
            return;
        }

        attribute.IsAddingValue = open;
        if (!open)
        {
            attribute.NewValueText = string.Empty;
        }
    }

    /// <summary>
    /// Turn the value box's text into a value of the attribute.
    /// </summary>
    public System.Threading.Tasks.Task<bool> AddVariantValueAsync(
        VariantAttributeViewModel attribute,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attribute);

        var maker = variantValueMaker;
        // Without a maker no value is created and false is returned.
        return maker is null
            ? System.Threading.Tasks.Task.FromResult(false)
            : maker.AddAsync(attribute, cancellationToken);
    }

    /// <summary>
    /// Save the attribute, then its values. A code that is taken is retried
    /// with a numbered suffix; any other refusal stops the attempt.
    /// </summary>
    private static async System.Threading.Tasks.Task<VariantMade> MakeAttributeAsync(
        TalroVia.Application.Security.UserActor actor,
        SaveAttributeOperation saveAttribute,
        SaveAttributeValueOperation saveValue,
        string name,
        IReadOnlyList<NewAttributeToken> valueNames,
        int displayOrder,
        System.Threading.CancellationToken cancellationToken)
    {
        // The code is at most four characters taken from the name; a name that yields none falls
        // back to a fixed code.
        string baseCode = VariantValueMaker.SuggestCode(name, 4);
        if (baseCode.Length == 0)
        {
            baseCode = "ATTR";
        }

        ProductAttribute saved = null;
        // Capped by the same attempt count as random barcodes.
        for (var attempt = 0; attempt < RandomBarcodeAttempts && saved is null; attempt++)
        {
            // The first try uses the bare code, later ones add the try number from two up, so CLR,
            // CLR2, CLR3 until a free one or the limit.
            var code = attempt == 0 ? baseCode : baseCode + (attempt + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var outcome = await saveAttribute.InvokeAsync(actor, new ProductAttribute
            {
                Uid = Guid.Empty,
                Name = name,
                Code = code,
                DisplayOrder = displayOrder,
            }, cancellationToken).ConfigureAwait(false);
            // A guard refusal comes back as Refused so the form can say "not permitted" rather
            // than "write failed".
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                // Every further attempt would fail the same way, so stop.
                return new VariantMade(null, Array.Empty<ProductAttributeValue>(), Array.Empty<string>(), Refused: true);
            }

            if (outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                saved = new ProductAttribute
                {
                    Uid = outcome.Result.ProductUid,
                    Name = name,
                    Code = code,
                    DisplayOrder = displayOrder,
                };
            }
            else if (outcome.Result.Verdict != CatalogEditVerdict.SkuTaken)
            {
                // Anything but "the code is taken" is not going to be cured
                // by the next suffix.
                return new VariantMade(null, Array.Empty<ProductAttributeValue>(), Array.Empty<string>(), Refused: false);
            }
        }

        // Every suffix was taken; treated as a plain write failure.
        if (saved is null)
        {
            return new VariantMade(null, Array.Empty<ProductAttributeValue>(), Array.Empty<string>(), Refused: false);
        }

        var values = new List<ProductAttributeValue>();
        var missed = new List<string>();
        var codes = new List<string>();
        foreach (var token in valueNames)
        {
            var made = await VariantValueMaker.MakeValueAsync(
                actor, saveValue, saved.Uid, token.Name, token.LabelCode, values.Count, codes, cancellationToken)
                .ConfigureAwait(false);
            if (made.Made is null)
            {
                missed.Add(token.Name);
                // A value that fails is named as missed; only a refused one ends the loop, leaving
                // the rest unsaved and unnamed.
                if (made.Refused)
                {
                    break;
                }

                continue;
            }

            codes.Add(made.Made.Code);
            values.Add(made.Made);
        }

        return new VariantMade(saved, values, missed, Refused: false);
    }

    #region Barcodes

    public bool HasStagedBarcodes => stagedBarcodes.Count > 0;

    /// <summary>The outcome of the last code the box took in.</summary>
    public string BarcodeNote => barcodeNote;

    /// <summary>
    /// How many codes the product has; empty while the list is empty.
    /// </summary>
    public string BarcodeCountText => BarcodeRows.Count == 0 ? string.Empty : Localiser.Plural(
        ProductsPageStringKeys.BarcodeCount, BarcodeRows.Count,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(BarcodeRows.Count),
        });

    /// <summary>
    /// Whether there are more codes than the widget shows.
    /// </summary>
    public bool BarcodesAreCapped => BarcodeRows.Count > 5;

    /// <summary>The line shown when the widget holds codes back, empty
    /// otherwise.</summary>
    public string BarcodeCappedNote => BarcodesAreCapped
        ? Localiser.Text(ProductsPageStringKeys.BarcodeCapped, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["shown"] = Formatter.Count(5),
            ["total"] = Formatter.Count(BarcodeRows.Count),
        })
        : string.Empty;

    private void NotifyBarcodeCount()
    {
        Notify(nameof(HasBarcodeRows));
        Notify(nameof(BarcodeCountText));
        Notify(nameof(BarcodesAreCapped));
        Notify(nameof(BarcodeCappedNote));
    }

    public string BarcodeHint => Localiser.Text(ProductsPageStringKeys.BarcodeHint);

    /// <summary>What an unsaved code reads as until the save comes back.</summary>
    public string BarcodePendingLabel => Localiser.Text(ProductsPageStringKeys.BarcodePending);

    public bool CanAddRandomBarcode => IsWriteAllowed;

    public string HistoryNewNote => Localiser.Text(ProductsPageStringKeys.HistoryNew);

    /// <summary>Whether the product has a saved code of its own.</summary>
    private bool HasSavedBarcodeRows =>
        BarcodeRows.Any(row => !row.IsPending && !row.IsPackBarcode);

    /// <summary>
    /// What the box's Enter does with a barcode: staged for the save rather
    /// than written here and now, and refused when another product holds it.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> AcceptBarcodeAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var code = Barcode.Trim();
        if (code.Length == 0)
        {
            // An empty box counts as handled and needs no note.
            return true;
        }

        barcodeError = string.Empty;
        barcodeNote = string.Empty;

        // A code the list already shows goes no further.
        if (HoldsBarcode(code))
        {
            EmptyBarcodeBox();
            barcodeNote = Localiser.Text(ProductsPageStringKeys.BarcodeDuplicate);
            NotifyBarcodeState();
            return true;
        }

        var holder = await System.Threading.Tasks.Task.Run(() => HolderOf(code), cancellationToken);

        // The box was changed while the lookup was going: this code is no
        // longer the one to answer for.
        if (!string.Equals(Barcode.Trim(), code, StringComparison.Ordinal))
        {
            return true;
        }

        if (holder is not null)
        {
            // A holder that is the product being edited is not a conflict, only a duplicate; with
            // nothing being edited, Guid.Empty is compared, so any holder counts as another
            // product.
            if (holder.Value.ProductUid != (editing ?? Guid.Empty))
            {
                barcodeError = Localiser.Text(ProductsStringKeys.RefusedBarcodeTaken, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = holder.Value.ProductName,
                });
                // The guard let the check through; the refusal is the catalog's own, recorded as
                // BarcodeTaken with the holder's uid and name so the page reports it like a
                // refused save.
                lastGuardVerdict = GuardVerdict.Executed;
                lastVerdict = CatalogEditVerdict.BarcodeTaken;
                lastOutcome = new CatalogEditOutcome(
                    CatalogEditVerdict.BarcodeTaken,
                    editing ?? Guid.Empty,
                    holder.Value.ProductUid,
                    holder.Value.ProductName,
                    default,
                    default,
                    string.Empty);
                NotifyBarcodeState();
                return false;
            }

            EmptyBarcodeBox();
            barcodeNote = Localiser.Text(ProductsPageStringKeys.BarcodeDuplicate);
            NotifyBarcodeState();
            return true;
        }

        // Staged only, not written; it is saved with the product's barcodes.
        Stage(code);
        EmptyBarcodeBox();
        barcodeNote = Localiser.Text(ProductsPageStringKeys.BarcodeAdded);
        NotifyBarcodeState();
        return true;
    }
    #endregion
}
