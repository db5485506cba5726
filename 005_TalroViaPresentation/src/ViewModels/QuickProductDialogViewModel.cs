using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Settings;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The owner's own "new product" dialog: a name, a unit, a price and what <em>kind</em> of line it is. It opens
/// over whatever surface asked about an unknown barcode, usually the counter.
/// </summary>
/// <remarks>
/// <para>
/// This is a modal dialog, not a workspace tab. With a barcode it creates the product the scan could not find;
/// without one it creates a catalogue-only product.
/// </para>
/// <para>
/// <b>The fields.</b> Name, unit, retail price, then a two-option choice of kind. A stocked product on an edition
/// with the devices flow can be marked as serial-tracked with a device type; warranty covers and variants are
/// optional.
/// </para>
/// </remarks>
public sealed class QuickProductDialogViewModel : LocalisedViewModel
{
    private const long MaximumVariantsCreated = 5000;

    private IQuickProductVariants? productVariants;
    private VariantValueMaker? valueMaker;
    private IReadOnlyList<AttributeChoice>? pendingVariantChoices;
    private IReadOnlyList<QuickVariantAxis> variantAttributes = Array.Empty<QuickVariantAxis>();
    private bool syncingVariantChooser;
    private bool variantCountIsProblem;
    private bool variantsOpen;
    private readonly ObservableCollection<VariantAttributeViewModel> variantCards = new();
    private List<VariantAttributeViewModel> variantModels = new();
    private string variantSignature = string.Empty;
    private IReadOnlyList<PickerOption> variantOptions = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> selectedVariantOptions = Array.Empty<PickerOption>();
    private string variantCountText = string.Empty;

    private static readonly HashSet<Guid> NoValuesInUse = new();

    public QuickProductDialogViewModel(ILocaliser localiser, IValueFormatter formatter, ICounterCatalogEntry catalogue)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(catalogue);
        this.localiser = localiser;
        this.formatter = formatter;
        this.catalogue = catalogue;
        NameField = new InputField(InputRules.For(InputKind.ProductName), localiser, true, null);
        warranty = new WarrantyCoversEditor(
            localiser,
            OnWarrantyEdited,
            () => false,
            () => ShowsSerialChoice && tracksSerials,
            true);
        // Resolve fills Kinds and the word tables. selectedKind is still null here, so Resolve
        // keeps nothing and the stocked kind, Kinds[0], is selected just below. The warranty
        // editor is created first because Resolve refreshes it.
        Resolve();
        selectedKind = Kinds[0];
    }

    /// <summary>
    /// Takes the variant-definition seam resolved for the running edition. Without it the dialog offers no
    /// variants.
    /// </summary>
    public void UseVariantMaker(IQuickProductVariants maker)
    {
        productVariants = maker;
        Notify(nameof(ShowsVariants));
    }

    /// <summary>
    /// Takes the value-definition seam, which lets the attribute cards define a new value while staying on this
    /// form. Without the seam the cards cannot grow their choice.
    /// </summary>
    public void UseVariantValueMaker(VariantValueMaker maker)
    {
        // Handing over the same maker again must not subscribe a second handler.
        if (ReferenceEquals(valueMaker, maker))
        {
            return;
        }

        // The previous maker is unsubscribed first, so its later Made events no longer rebuild
        // this dialog's options.
        if (valueMaker is not null)
        {
            valueMaker.Made -= OnVariantValueMade;
        }
        valueMaker = maker;
        if (maker is not null)
        {
            maker.Made += OnVariantValueMade;
        }
        GiveCardsTheirValueMaker();
    }
    
    /// <summary>The variant-definition seam, null until one is given.</summary>
    public IQuickProductVariants? VariantMaker => productVariants;
    
    /// <summary>
    /// True once the edition has a seam to write variant definitions; callers use this to decide whether to pass
    /// attributes.
    /// </summary>
    public bool WantsVariantAttributes => productVariants is not null;

    /// <summary>
    /// Hands the dialog the catalogue's attributes with their values. Every offered axis becomes a card model;
    /// nothing is ticked automatically.
    /// </summary>
    public void SetVariantAttributes(IReadOnlyList<QuickVariantAxis> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        variantAttributes = attributes;
        OnVariantAttributesChanged();
        Notify(nameof(ShowsVariants));
    }

    /// <summary>The variant section's words, resolved in the current language.</summary>
    public VariantTabWords? VariantWords { get; private set; }

    /// <summary>The group title, from <see cref="VariantsTabStringKeys"/> so the screen's wording is one set.</summary>
    public string VariantsLabel => localiser.Text(VariantsTabStringKeys.Heading);

    /// <summary>The group hint.</summary>
    public string VariantsHint => localiser.Text(QuickProductVariantsStringKeys.Hint);

    /// <summary>The catalogue's own attributes as picker options — what can be put ONTO this product.</summary>
    public IReadOnlyList<PickerOption> VariantAttributeOptions => variantOptions;

    /// <summary>
    /// The attributes this product defines, as cards, in the tagger's order. Each card carries its own value
    /// checklist and its own counting row. A variant is the full cross-product.
    /// </summary>
    public ObservableCollection<VariantAttributeViewModel> VariantCards => variantCards;

    /// <summary>True while at least one attribute card is shown.</summary>
    public bool HasVariantCards => variantCards.Count > 0;

    public IReadOnlyList<PickerOption> SelectedVariantAttributes
    {
        get => selectedVariantOptions;
        set
        {
            // Writes made while the models are being synced, and writes of null, are ignored. This
            // keeps a binding echo from feeding the tag list back into the models.
            if (syncingVariantChooser || value is null)
            {
                return;
            }

            selectedVariantOptions = value;
            var chosen = new HashSet<object>();
            foreach (object key in from each in value select each.Key)
            {
                chosen.Add(key);
            }

            syncingVariantChooser = true;
            try
            {
                // The flag is raised while IsOnProduct is written, so each model's tick callback
                // returns early in OnVariantTicked. The cards are then synced once, after the
                // loop, instead of once per model.
                foreach (VariantAttributeViewModel model in variantModels)
                {
                    model.IsOnProduct = chosen.Contains(model.Attribute.Uid);
                }
            }
            finally
            {
                syncingVariantChooser = false;
            }

            SyncVariantCards();
        }
    }

    /// <summary>The link that opens the variant section — <see cref="OpenVariants"/>.</summary>
    public string VariantsLinkText => localiser.Text(QuickProductVariantsStringKeys.Link);

    /// <summary>True while the section is CLOSED — the link is all the form shows of it.</summary>
    public bool ShowsVariantsLink => ShowsVariants && !variantsOpen;

    /// <summary>True once the section is OPEN — the attribute cards and the counting readout.</summary>
    public bool ShowsVariantsBody => ShowsVariants && variantsOpen;

    /// <summary>The value maker's capability check started by the last <see cref="OpenVariants"/>.</summary>
    public Task RefreshingValueMaker { get; private set; } = Task.CompletedTask;

    /// <summary>Opens the section. Does nothing when it is already open or cannot be shown.</summary>
    public void OpenVariants()
    {
        if (variantsOpen || !ShowsVariants)
        {
            return;
        }

        variantsOpen = true;
        GiveCardsTheirValueMaker();

        // Opening does not await the capability check.
        RefreshingValueMaker = RefreshValueMakerAsync();
        // The section opens at once. The cards gain define-a-value rights when the check
        // completes, and awaiting RefreshingValueMaker waits for that.
        NotifyVariantsOpen();
    }

    public async Task RefreshValueMakerAsync(CancellationToken cancellationToken = default)
    {
        VariantValueMaker? maker = valueMaker;
        if (maker is null)
        {
            return;
        }

        await maker.RefreshCanMakeAsync(cancellationToken).ConfigureAwait(true);
        // The maker may have been swapped while the check was awaited. Only the maker that was
        // checked may grant its result to the cards.
        if (ReferenceEquals(valueMaker, maker))
        {
            GiveCardsTheirValueMaker();
        }
    }

    /// <summary>The count line for the combinations the ticked values make; empty while nothing is counted.</summary>
    public string VariantsCountText => variantCountText;

    /// <summary>True while the count line is the owner's to read.</summary>
    public bool ShowsVariantsCount => variantCountText.Length > 0 && !variantCountIsProblem;

    /// <summary>True while the count line is the cap naming instead.</summary>
    public bool ShowsVariantsTooMany => variantCountText.Length > 0 && variantCountIsProblem;

    /// <summary>True when the edition can write variants and the catalogue offers at least one attribute.</summary>
    public bool ShowsVariants
    {
        get
        {
            bool shows = false;
            ReadShowsVariants(ref shows);
            return shows;
        }
    }

    // ------------------------------------------------------- variants: behaviour

    private void OnVariantAttributesChanged()
    {
        // The models are rebuilt only when the set truly changed, so the owner's picks survive a repeated hand-over.
        var signature = string.Join(
            '|',
            from each in variantAttributes
            select each.Attribute.Uid.ToString("N") + each.Attribute.Name + ":"
                + string.Join(',', from value in each.Values select value.Uid.ToString("N") + value.Name));
        if (string.Equals(signature, variantSignature, StringComparison.Ordinal))
        {
            return;
        }

        variantSignature = signature;
        variantModels = (from each in variantAttributes
            select new VariantAttributeViewModel(each.Attribute, each.Values, OnVariantTicked)).ToList();
        variantCards.Clear();

        // Tags empty with every chip off: the questionnaire restarts, as a fresh sheet should.
        selectedVariantOptions = Array.Empty<PickerOption>();
        GiveCardsTheirValueMaker();
        BuildVariantOptions();
        Notify(nameof(SelectedVariantAttributes));
        Notify(nameof(HasVariantCards));
        RefreshVariantCount();
        NotifyVariantsOpen();
    }

    private async Task<string> MakeVariantsAsync(Guid productUid, string productName)
    {
        // The pending choices are taken once and cleared, so a later submit cannot write the same
        // variants twice.
        IReadOnlyList<AttributeChoice>? allowed = pendingVariantChoices;
        pendingVariantChoices = null;
        // Having no choices, or no seam to write them, yields an empty note. The caller reads an
        // empty note as "nothing to report".
        if (allowed is null || allowed.Count == 0 || productVariants is null)
        {
            return string.Empty;
        }

        QuickVariantsOutcome made = await productVariants.MakeAsync(productUid, allowed, CancellationToken.None)
            .ConfigureAwait(true);
        // Any verdict other than Made becomes a note, not a refusal, because the product already
        // exists by then.
        return made.Verdict is QuickVariantsVerdict.Made
            ? string.Empty
            : DescribeVariantFailure(made, productName);
    }

    /// <summary>Wording for a failed variant pass. The product itself already exists; only the variants failed.</summary>
    private string DescribeVariantFailure(QuickVariantsOutcome outcome, string productName)
    {
        var words = new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = productName };
        switch (outcome.Verdict)
        {
            case QuickVariantsVerdict.NotAllowed:
                return localiser.Text(QuickProductVariantsStringKeys.NotAllowed, words);
            case QuickVariantsVerdict.SkuTaken:
                words["sku"] = outcome.CollidingSku;
                words["holder"] = outcome.HeldByName;
                return localiser.Text(QuickProductVariantsStringKeys.SkuTaken, words);
            default:
                return localiser.Text(QuickProductVariantsStringKeys.NotMade, words);
        }
    }

    /// <summary>Gives every card this dialog's current words and define-a-value seam, granted only when the maker
    /// says it can make values.</summary>
    private void GiveCardsTheirValueMaker()
    {
        VariantTabWords? words = VariantWords;
        // Words exist only after ResolveVariants has run. Until then there is nothing to hand the
        // cards.
        if (words is null)
        {
            return;
        }

        // Without a maker, or before its capability check reports true, the cards get no right to
        // define values.
        bool granted = valueMaker?.CanMake ?? false;
        foreach (VariantAttributeViewModel model in variantModels)
        {
            model.SetWords(words, granted, valueMaker);
        }
    }

    private void OnVariantValueMade(object? sender, EventArgs e)
    {
        BuildVariantOptions();
        SyncVariantCards();
    }

    private void NotifyVariantsOpen()
    {
        Notify(nameof(ShowsVariantsLink));
        Notify(nameof(ShowsVariantsBody));
    }

    private void OnVariantTicked()
    {
        if (syncingVariantChooser)
        {
            return;
        }

        SyncVariantCards();
    }

    /// <summary>
    /// Mirrors the tagged attributes into the card collection: untagged cards leave, tagged ones are moved or
    /// inserted at their position, and every card's count line is refreshed.
    /// </summary>
    private void SyncVariantCards()
    {
        List<VariantAttributeViewModel> selected = (from each in variantModels where each.IsOnProduct select each).ToList();
        // Walks backwards so RemoveAt does not shift the indices still to be visited.
        for (int current = variantCards.Count - 1; current >= 0; current--)
        {
            if (!selected.Contains(variantCards[current]))
            {
                variantCards.RemoveAt(current);
            }
        }

        // Afterwards the cards match the ticked models one-to-one, in model order. A card already
        // shown is moved, not re-inserted, so its view state is kept. Example: cards [Colour,
        // Size] with models ordered Size, Colour become [Size, Colour] through one Move.
        for (int position = 0; position < selected.Count; position++)
        {
            if (position >= variantCards.Count || !ReferenceEquals(variantCards[position], selected[position]))
            {
                int existing = variantCards.IndexOf(selected[position]);
                if (existing >= 0)
                {
                    variantCards.Move(existing, position);
                }
                else
                {
                    variantCards.Insert(position, selected[position]);
                }
            }
        }

        foreach (VariantAttributeViewModel card in variantCards)
        {
            card.SetCountText(localiser.Text(
                VariantsTabStringKeys.CountOf,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["chosen"] = card.Chosen.Count.ToString(CultureInfo.InvariantCulture),
                    ["total"] = card.Values.Count.ToString(CultureInfo.InvariantCulture),
                }));
        }

        Notify(nameof(HasVariantCards));
        RefreshVariantCount();
    }

    /// <summary>
    /// Builds the tag options from the models — the catalogue's own attributes, in their order, each with its value
    /// count.
    /// </summary>
    private void BuildVariantOptions()
    {
        var options = new List<PickerOption>();
        options.AddRange(from VariantAttributeViewModel each in variantModels
            select new PickerOption(
                Key: each.Attribute.Uid,
                Title: each.Name,
                Detail: localiser.Text(
                    VariantsTabStringKeys.AttributeValueCount,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = each.Values.Count.ToString(CultureInfo.InvariantCulture),
                    })));
        variantOptions = new ReadOnlyCollection<PickerOption>(options);
        Notify(nameof(VariantAttributeOptions));
    }

    /// <summary>The children the cards would generate; a card with no value ticked is left out of the product.</summary>
    private long CountCombinations()
    {
        // Zero means no card has a ticked value. RefreshVariantCount then shows no count line at
        // all.
        long total = 0;
        foreach (VariantAttributeViewModel card in variantCards)
        {
            int chosen = card.Chosen.Count;
            if (chosen == 0)
            {
                continue;
            }

            // Multiplies the ticked counts of the non-empty cards. It saturates at long.MaxValue
            // rather than overflow, so an enormous product still reads as "too many". Example: 3
            // sizes × 4 colours × 2 fits = 24. A card with nothing ticked is skipped, not treated
            // as a zero factor.
            total = total == 0 ? chosen : (total > long.MaxValue / chosen ? long.MaxValue : total * chosen);
        }

        return total;
    }

    private string TooManyText()
    {
        return localiser.Text(
            QuickProductVariantsStringKeys.TooMany,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = CountCombinations().ToString(CultureInfo.InvariantCulture),
                ["max"] = MaximumVariantsCreated.ToString(CultureInfo.InvariantCulture),
            });
    }

    private void RefreshVariantCount()
    {
        long total = CountCombinations();
        bool tooMany = total > MaximumVariantsCreated;
        string text = total == 0
            ? string.Empty
            : tooMany
                ? TooManyText()
                : localiser.Text(
                    QuickProductVariantsStringKeys.Count,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = total.ToString(CultureInfo.InvariantCulture),
                    });
        if (string.Equals(text, variantCountText, StringComparison.Ordinal) && tooMany == variantCountIsProblem)
        {
            return;
        }

        variantCountText = text;
        variantCountIsProblem = tooMany;
        Notify(nameof(VariantsCountText));
        Notify(nameof(ShowsVariantsCount));
        Notify(nameof(ShowsVariantsTooMany));
    }

    private void ResolveVariants()
    {
        VariantWords = new VariantTabWords(localiser);
        GiveCardsTheirValueMaker();
        BuildVariantOptions();
        RefreshVariantCount();
        Notify(nameof(VariantWords));
        Notify(nameof(VariantsLabel));
        Notify(nameof(VariantsHint));
        Notify(nameof(VariantsLinkText));
    }

    /// <summary>Closes the section and clears every choice, so a fresh dialog opens with nothing ticked. Does
    /// nothing more when nothing is chosen.</summary>
    private void ResetVariants()
    {
        if (variantsOpen)
        {
            variantsOpen = false;
            NotifyVariantsOpen();
        }

        // Nothing is ticked and no card is shown, so there is nothing to clear. The closing above
        // still happens.
        if (variantCards.Count == 0 && !variantModels.Any(each
                => each.IsOnProduct
                    || each.Values.Any(value => value.IsChosen)))
        {
            return;
        }

        // The flag is raised so the models' callbacks do not resync the cards in the middle of the
        // reset. The cards are cleared in one step afterwards.
        syncingVariantChooser = true;
        try
        {
            foreach (VariantAttributeViewModel model in variantModels)
            {
                // Every model gets the same shared empty set. That set is never added to here.
                model.SetInUse(NoValuesInUse);
            }
        }
        finally
        {
            syncingVariantChooser = false;
        }
        variantCards.Clear();
        selectedVariantOptions = Array.Empty<PickerOption>();
        Notify(nameof(SelectedVariantAttributes));
        Notify(nameof(HasVariantCards));
        RefreshVariantCount();
    }

    private void ReadShowsVariants(ref bool shows)
    {
        shows = WantsVariantAttributes && variantAttributes.Count > 0;
    }

    private void ReadVariantChoices(ref string? problem)
    {
        // Cleared first, so a refused submit never leaves the previous attempt's choices ready for
        // MakeVariantsAsync.
        pendingVariantChoices = null;
        if (variantCards.Count is 0)
        {
            return;
        }

        // A card left empty is named, so the owner knows which axis needs a value.
        foreach (VariantAttributeViewModel card in variantCards)
        {
            // Stops at the first empty card in display order, so only one axis is named per
            // refusal.
            if (card.Chosen.Count == 0)
            {
                problem = localiser.Text(
                    QuickProductVariantsStringKeys.EmptyAttribute,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = card.Name });
                return;
            }
        }

        // Checked before anything is written.
        if (CountCombinations() > MaximumVariantsCreated)
        {
            problem = TooManyText();
            return;
        }

        // One choice per shown card, in card order, carrying that card's ticked values.
        pendingVariantChoices = new ReadOnlyCollection<AttributeChoice>(
            (from card in variantCards select new AttributeChoice(card.Attribute.Uid, card.Chosen)).ToList());
    }

    /// <summary>Starts creating the variants. Awaited by the caller after the product exists.</summary>
    private void MakeVariants(Guid productUid, string productName, ref Task<string>? making)
    {
        making = MakeVariantsAsync(productUid, productName);
    }

    /// <summary>
    /// True when the electronics choice is on offer: the caller handed explicit device types, or the shop's business
    /// type shows it.
    /// </summary>
    private bool OffersElectronicsChoice
    {
        // A list handed by the caller offers the choice even when the shop's business type would
        // hide it.
        get => allowedTypes is not null || BusinessTypes.ShowsElectronicsChoice(shopType);
    }

    /// <summary>The EXPLICIT list the caller limits the choice to, null when the choosable types are offered.</summary>
    private IReadOnlyList<DeviceType>? allowedTypes;

    private BusinessType shopType;

    /// <summary>
    /// The shop's business type. A change that withdraws the electronics choice clears serial tracking.
    /// </summary>
    public BusinessType ShopBusinessType
    {
        get => shopType;
        set
        {
            if (shopType == value)
            {
                return;
            }

            shopType = value;
            // The shop type no longer offers the electronics choice, so an earlier serial tick is
            // dropped. The warranty editor is also told, because it depends on tracking.
            if (!OffersElectronicsChoice)
            {
                tracksSerials = false;
                Notify(nameof(TracksSerials));
                Warranty.TrackingChanged();
                NotifyWarranty();
            }
            Notify(nameof(ShopBusinessType));
            Notify(nameof(ShowsSerialChoice));
            Notify(nameof(ShowsDeviceType));
        }
    }

    /// <summary>
    /// True when the line this dialog is creating may be a serialised <b>product</b>: the edition has the devices
    /// flow, the kind is stocked and the electronics choice is on offer.
    /// </summary>
    public bool ShowsSerialChoice =>
        EditionFeatures.Has(Feature.Devices) && selectedKind?.Type is ProductType.Stocked
        && OffersElectronicsChoice;

    private bool tracksSerials;

    /// <summary>
    /// The owner saying the product has a serial. Defaults to <b>false</b>; it is only written when
    /// <see cref="ShowsSerialChoice"/> holds.
    /// </summary>
    public bool TracksSerials
    {
        get => tracksSerials;
        set
        {
            if (tracksSerials == value)
            {
                return;
            }

            tracksSerials = value;
            Notify(nameof(TracksSerials));
            Notify(nameof(ShowsDeviceType));
            Warranty.TrackingChanged();
            NotifyWarranty();
        }
    }

    /// <summary>
    /// The amount's own prefix and suffix, from the same formatter that formats the rest of the money on screen.
    /// </summary>
    public MoneyAffix Affix => MoneyAffix.From(formatter);

    public WarrantyCoversEditor Warranty => warranty;

    public bool ShowsWarrantyLink => !Warranty.HasRows;

    public bool ShowsWarrantyRows => Warranty.HasRows;

    /// <summary>
    /// The dialog's own note, with the warranty sentence appended while there are warranty rows.
    /// </summary>
    public string NoteText => Words["np_note"] + (Warranty.HasRows ? " " + Words["np_warranty_note"] : string.Empty);

    /// <summary>Adds a warranty row.</summary>
    public WarrantyCoverRow AddWarranty() => Warranty.AddCover();

    /// <summary>The heading above the device-type choice.</summary>
    public string DeviceTypeLabel => localiser.Text(DeviceTypeLabelKey);

    /// <summary>
    /// True when the device-type choice is shown — a serial product with at least one type to choose from, so the
    /// heading never sits over nothing.
    /// </summary>
    public bool ShowsDeviceType => ShowsSerialChoice && tracksSerials && DeviceTypeChoices.Count > 0;

    private QuickDeviceTypeChoice? selectedDeviceType;

    /// <summary>
    /// The device type chosen for this product. Refuses <see langword="null"/>.
    /// </summary>
    public QuickDeviceTypeChoice? SelectedDeviceType
    {
        get => selectedDeviceType;
        set
        {
            // Null is ignored, so a binding that clears the selection does not lose the chosen
            // type.
            if (value is null || Equals(selectedDeviceType, value))
            {
                return;
            }

            selectedDeviceType = value;
            Notify(nameof(SelectedDeviceType));
        }
    }

    private static readonly ResourceKey DeviceTypeLabelKey = ResourceKey.For("device.customer.what_it_is");

    /// <summary>
    /// The device types offered when the caller hands no explicit list.
    /// </summary>
    private static IReadOnlyList<DeviceType> ChoosableDeviceTypes()
    {
        IReadOnlyList<DeviceType> choosable = Array.Empty<DeviceType>();
        ListChoosableDeviceTypes(ref choosable);
        return choosable;
    }

    private static void ListChoosableDeviceTypes(ref IReadOnlyList<DeviceType> types)
    {
        types = DeviceTypes.Choosable;
    }

    // ---------------------------------------------------------------- state

    public bool IsOpen => isOpen;

    /// <summary>True while a save is in flight.</summary>
    public bool IsBusy => isBusy;

    /// <summary>Why the last save was refused; empty when it was not.</summary>
    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public InputField NameField { get; }

    public ObservableCollection<QuickKindChoice> Kinds { get; } = new();

    public ObservableCollection<QuickDeviceTypeChoice> DeviceTypeChoices { get; } = new();

    public ObservableCollection<CounterUnitChoice> Units { get; } = new();

    /// <summary>Few units are shown as segments; more ride the dropdown.</summary>
    public bool UnitsAreSegments => Units.Count is > 0 and <= 5;

    public bool UnitsAreDropdown => Units.Count > 5;

    public CounterUnitChoice? SelectedUnit
    {
        get => selectedUnit;
        set
        {
            // Null is ignored, so a list refresh in the view cannot unset the unit.
            if (value is null || Equals(selectedUnit, value))
            {
                return;
            }

            selectedUnit = value;
            Notify(nameof(SelectedUnit));
        }
    }

    public string PriceText
    {
        get => priceText;
        set
        {
            // Null is stored as empty, which SubmitAsync treats as a zero price.
            priceText = value ?? string.Empty;
            Notify(nameof(PriceText));
        }
    }

    public string Barcode => barcode;

    /// <summary>True when the dialog is creating a product for a scanned code rather than a catalogue-only one.</summary>
    public bool HasBarcode => barcode.Length > 0;

    /// <summary>Create title without a barcode, barcode title for a scanned row.</summary>
    public string Title => localiser.Text(
        HasBarcode ? QuickPurchaseStringKeys.NpTitle : QuickPurchaseStringKeys.NpTitleCreate);

    /// <summary>Create explanation without a barcode, barcode wording for a scanned row.</summary>
    public string Intro
    {
        get
        {
            if (!HasBarcode)
            {
                return localiser.Text(QuickPurchaseStringKeys.NpIntroCreate);
            }

            return localiser.Text(
                QuickPurchaseStringKeys.NpIntro,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["barcode"] = barcode });
        }
    }

    /// <summary>The kind of product being created. Refuses <see langword="null"/>.</summary>
    public QuickKindChoice? SelectedKind
    {
        get => selectedKind;
        set
        {
            if (value is null || Equals(selectedKind, value))
            {
                return;
            }

            selectedKind = value;

            // Switching away from a stocked kind clears serial tracking too, or a product whose kind stopped
            // allowing it would still be written as tracked.
            if (value.Value.Type is not ProductType.Stocked)
            {
                tracksSerials = false;
                Notify(nameof(TracksSerials));
                Warranty.TrackingChanged();
                NotifyWarranty();
            }
            Notify(nameof(SelectedKind));
            Notify(nameof(ShowsSerialChoice));
            Notify(nameof(ShowsDeviceType));
        }
    }

    // ------------------------------------------------------------ inputs

    /// <summary>
    /// Opens for a barcode a scan could not resolve, optionally carrying a name the owner already typed and the
    /// device types the caller limits the choice to.
    /// </summary>
    /// <remarks>
    /// The prefilled name passes the same <see cref="WordCapitalisation"/> the Name field applies to typing.
    /// </remarks>
    public void Begin(
        string scanned,
        string name = "",
        IReadOnlyList<DeviceType>? deviceTypes = null)
    {
        ArgumentNullException.ThrowIfNull(scanned);
        ArgumentNullException.ThrowIfNull(name);

        allowedTypes = deviceTypes;
        // Not kept: a new session starts at the first offered device type.
        RebuildDeviceTypes(keepChoice: false);
        barcode = scanned.Trim();
        refusal = string.Empty;
        priceText = string.Empty;
        tracksSerials = false;
        // Kinds[0] is the stocked kind, which Resolve always adds first.
        selectedKind = Kinds[0];
        Warranty.Clear();

        // A reused dialog must not carry the previous product's variant choices.
        ResetVariants();

        NameField.Text = WordCapitalisation.Apply(name.Trim());
        NameField.ClearMessage();

        List<CounterUnitChoice> available = UnitOrdering.PieceFirst(catalogue.Units, unit => unit.Code);
        // Units are refilled only when the catalogue's ordered list differs, sparing the view a
        // rebuild on every opening.
        if (!Units.SequenceEqual(available))
        {
            Units.Clear();
            foreach (CounterUnitChoice unit in available)
            {
                Units.Add(unit);
            }
        }

        // The piece unit is preferred, then the first unit. Without units nothing is selected, and
        // SubmitAsync refuses the save.
        selectedUnit = Units.Count > 0 ? UnitOrdering.PieceOr(Units, unit => unit.Code, Units[0]) : null;
        isOpen = true;
        // An empty property name tells bindings that every property may have changed.
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Opened;

    public event EventHandler? Closed;

    /// <summary>
    /// Raised after the product exists, carrying its uid, its name and any note about variants that could not be
    /// made.
    /// </summary>
    public event EventHandler<QuickProductCreated>? Created;

    public void Close()
    {
        // Closing twice raises Closed only once.
        if (!isOpen)
        {
            return;
        }
        isOpen = false;
        refusal = string.Empty;
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // A closed dialog, or a save already in flight, refuses a second submit, so one press
        // cannot create the product twice.
        if (!isOpen || isBusy)
        {
            return false;
        }

        refusal = string.Empty;
        string name = NameField.Text.Trim();
        // The name is trimmed first, so a name of spaces only counts as empty.
        if (name.Length == 0)
        {
            NameField.Refuse(localiser.Text(QuickPurchaseStringKeys.NpVName));
            NameField.RequestFocus();
            Notify(string.Empty);
            return false;
        }

        if (selectedUnit is not { } unit)
        {
            return Refuse(QuickPurchaseStringKeys.NpVUnit);
        }

        // An empty price is accepted and saved as zero.
        Money price = Money.Zero(formatter.Profile.Currency);
        // TryParseAmount's result replaces the zero default. A failed parse or a negative amount
        // is refused. Example: "" saves 0, "-1" is refused.
        if (priceText.Trim().Length > 0 && (!formatter.TryParseAmount(priceText, out price) || price.IsNegative))
        {
            return Refuse(QuickPurchaseStringKeys.NpVPrice);
        }

        // The dialog's warranty rows are validated here so a refusal is seen before the save.
        IReadOnlyList<WarrantyCover>? warranty = null;
        if (Warranty.HasRows)
        {
            IReadOnlyList<WarrantyCover>? warranties = null;
            // ToCovers is reached only after Check passes. A failed check leaves warranties null,
            // which is refused below.
            if (Warranty.Check())
            {
                warranties = Warranty.ToCovers();
            }

            if (warranties is null)
            {
                return Refuse(WarrantyStringKeys.EditorProblem);
            }

            warranty = warranties;
        }

        // The variant choices are read only while the section can be shown. Otherwise none are
        // written.
        if (ShowsVariants)
        {
            string? variantRefusal = null;
            ReadVariantChoices(ref variantRefusal);
            if (variantRefusal is not null)
            {
                refusal = variantRefusal;
                Notify(string.Empty);
                return false;
            }
        }

        isBusy = true;
        Notify(nameof(IsBusy));
        try
        {
            CounterCatalogOutcome created = await catalogue.CreateProductAsync(
                new QuickProductRequest(
                    name,
                    price,
                    unit.Code,
                    selectedKind?.Type ?? ProductType.Stocked,
                    ShowsSerialChoice && tracksSerials,
                    barcode,
                    warranty,
                    ShowsDeviceType && selectedDeviceType is { } deviceType ? deviceType.Type : default(DeviceType)),
                cancellationToken).ConfigureAwait(true);

            if (created.Verdict is not CounterCatalogVerdict.Created)
            {
                // Each catalogue refusal maps to the field wording. The barcode case names the
                // product that already holds the code.
                string verdict = created.Verdict switch
                {
                    CounterCatalogVerdict.PermissionRefused => localiser.Text(QuickPurchaseStringKeys.NpVDenied),
                    CounterCatalogVerdict.MandatoryFieldMissing => localiser.Text(QuickPurchaseStringKeys.NpVName),
                    CounterCatalogVerdict.UnknownUnit => localiser.Text(QuickPurchaseStringKeys.NpVUnit),
                    CounterCatalogVerdict.ProductLimitReached => localiser.Text(ProductsStringKeys.RefusedProductLimit),
                    CounterCatalogVerdict.CodeTaken => localiser.Text(QuickPurchaseStringKeys.NpVTaken,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["product"] = created.ConflictingProductName,
                        }),
                    _ => localiser.Text(QuickPurchaseStringKeys.NpVFailed),
                };
                refusal = verdict;
                Notify(string.Empty);
                return false;
            }

            // The product exists at this point; a variant pass that fails only adds a note.
            string variantNote = string.Empty;
            Task<string>? variantWork = null;
            // Runs only after the product exists, because the variants need its uid.
            MakeVariants(created.ProductUid, name, ref variantWork);
            if (variantWork is not null)
            {
                variantNote = await variantWork.ConfigureAwait(true);
            }

            // The dialog is marked closed before Created is raised, so handlers see it closed.
            isOpen = false;
            Created?.Invoke(this, new QuickProductCreated(created.ProductUid, name, variantNote));
            Notify(string.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // The busy flag is released on every path, including refusals and exceptions.
            isBusy = false;
            Notify(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Reflects <see cref="Warranty"/>'s edits back into the view.
    /// </summary>
    private void OnWarrantyEdited() => NotifyWarranty();

    private void NotifyWarranty()
    {
        Notify(nameof(ShowsWarrantyLink));
        Notify(nameof(ShowsWarrantyRows));
        Notify(nameof(NoteText));
    }

    protected override void Resolve()
    {
        // Rebuilt on every language change. NoteText reads from it.
        Words = QuickPurchaseStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        warranty?.Refresh();
        ResolveVariants();

        // The kind choices are rebuilt with labels in the new language. The selection is then
        // pointed at the new entry of the same type, so the chosen kind survives the switch.
        QuickKindChoice? kept = selectedKind;
        Kinds.Clear();
        Kinds.Add(new QuickKindChoice(ProductType.Stocked, localiser.Text(QuickPurchaseStringKeys.NpKindStocked)));
        Kinds.Add(new QuickKindChoice(ProductType.NonStocked, localiser.Text(QuickPurchaseStringKeys.NpKindNonStocked)));

        // Both types are always added just above, so First finds a match whenever a kind was kept.
        selectedKind = kept is null ? null : Kinds.First(kind => kind.Type == kept.Value.Type);
        RebuildDeviceTypes(keepChoice: true);
    }

    /// <summary>
    /// Rebuilds the device-type choices from the caller's explicit list, or the choosable types when there is none.
    /// </summary>
    /// <remarks>
    /// The kept choice survives a rebuild when the new list still offers it; otherwise the first choice is taken, and
    /// an empty list leaves nothing selected.
    /// </remarks>
    private void RebuildDeviceTypes(bool keepChoice)
    {
        // The caller's explicit list wins. Only when none was given are the choosable types
        // offered.
        QuickDeviceTypeChoice[] rebuilt = (allowedTypes ?? ChoosableDeviceTypes())
            .Select(type => new QuickDeviceTypeChoice(type, localiser.Text(DeviceStringKeys.OfType(type))))
            .ToArray();

        DeviceType? kept = keepChoice ? selectedDeviceType?.Type : null;

        // The collection is refilled only when its contents differ, so an unchanged list does not
        // reset the view's selection.
        if (!rebuilt.SequenceEqual(DeviceTypeChoices))
        {
            DeviceTypeChoices.Clear();
            foreach (QuickDeviceTypeChoice option in rebuilt)
            {
                DeviceTypeChoices.Add(option);
            }
        }

        // Casting to the nullable type lets FirstOrDefault yield null when nothing matches, rather
        // than a default value. Either way the first choice is taken, or null on an empty list.
        selectedDeviceType = DeviceTypeChoices
                .Where(choice => kept is null || choice.Type == kept)
                .Cast<QuickDeviceTypeChoice?>()
                .FirstOrDefault()
            ?? (DeviceTypeChoices.Count > 0 ? DeviceTypeChoices[0] : null);
        Notify(nameof(SelectedDeviceType));
        Notify(nameof(ShowsDeviceType));
    }

    private bool Refuse(ResourceKey key)
    {
        // A refusal keeps the dialog open. Every binding is refreshed so the message shows.
        refusal = localiser.Text(key);
        Notify(string.Empty);
        return false;
    }

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly ICounterCatalogEntry catalogue;
    private readonly WarrantyCoversEditor warranty;
    private CounterUnitChoice? selectedUnit;
    private QuickKindChoice? selectedKind;
    private string barcode = string.Empty;
    private bool isOpen;
    private bool isBusy;
    private string priceText = string.Empty;
    private string refusal = string.Empty;
}
