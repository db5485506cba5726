using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The words the Variants tab's attribute-value panel says.
/// </summary>
[EditionFeature(Feature.VariantClothingShoes)]
public sealed class VariantTabWords
{
    private readonly ILocaliser localiser;

    /// <summary>
    /// Builds the words from the catalogue the UI language is read from.
    /// </summary>
    /// <param name="localiser">The reader.</param>
    /// <exception cref="ArgumentNullException"><paramref name="localiser"/> is <see langword="null"/>.</exception>
    public VariantTabWords(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        this.localiser = localiser;

        // All the words are read once, when the object is built, so a later change of UI language
        // is not picked up. Only SelectHint and CreateHint read again on each call.
        AttributesLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesLabel);
        AttributesPlaceholder = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesPlaceholder);
        AttributesSearch = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesSearch);
        AttributesNoMatches = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesNoMatches);
        AttributesClear = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesClear);
        NewAttribute = localiser.Text(Features.Variants.VariantsTabStringKeys.NewAttribute);
        Heading = localiser.Text(Features.Variants.VariantsTabStringKeys.Heading);
        ManageAttributes = localiser.Text(Features.Variants.VariantsTabStringKeys.ManageAttributes);
        AddAttribute = localiser.Text(Features.Variants.VariantsTabStringKeys.AddAttribute);
        AttributesHeading = localiser.Text(Features.Variants.VariantsTabStringKeys.AttributesHeading);
        ViewList = localiser.Text(Features.Variants.VariantsTabStringKeys.ViewList);
        ViewMatrix = localiser.Text(Features.Variants.VariantsTabStringKeys.ViewMatrix);
        // These two key words come from the shared sales keys and not from the variants keys.
        KeyEnter = localiser.Text(StringKeys.SalesKeyEnter);
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        FirstAttributeLead = localiser.Text(Features.Variants.VariantsTabStringKeys.FirstAttributeLead);
        NewAttributeNote = localiser.Text(Features.Variants.VariantsTabStringKeys.NewAttributeNote);
        NameLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.NameLabel);
        ValuesLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.ValuesLabel);
        ValuesHint = localiser.Text(Features.Variants.VariantsTabStringKeys.ValuesHint);
        CreateAndAdd = localiser.Text(Features.Variants.VariantsTabStringKeys.CreateAndAdd);
        Required = localiser.Text(Features.Variants.VariantsTabStringKeys.Required);
        AddValue = localiser.Text(Features.Variants.VariantsTabStringKeys.AddValue);
        NewValuePlaceholder = localiser.Text(Features.Variants.VariantsTabStringKeys.NewValuePlaceholder);
        LabelCodeLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.LabelCodeLabel);
        LabelCodeHint = localiser.Text(Features.Variants.VariantsTabStringKeys.LabelCodeHint);
        LabelCodePlaceholder = localiser.Text(Features.Variants.VariantsTabStringKeys.LabelCodePlaceholder);
        TakeOff = localiser.Text(Features.Variants.VariantsTabStringKeys.TakeOff);
        ValueInUse = localiser.Text(Features.Variants.VariantsTabStringKeys.ValueInUse);
        LeftOutLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.LeftOutLabel);
        LeaveOut = localiser.Text(Features.Variants.VariantsTabStringKeys.LeaveOut);
        StockPlaceholder = localiser.Text(Features.Variants.VariantsTabStringKeys.StockPlaceholder);
        PutBack = localiser.Text(Features.Variants.VariantsTabStringKeys.PutBack);
        CopiedNote = localiser.Text(Features.Variants.VariantsTabStringKeys.CopiedFromProduct);
        IssueBarcodes = localiser.Text(Features.Variants.VariantsTabStringKeys.IssueBarcodes);
        IssueBarcodesHint = localiser.Text(Features.Variants.VariantsTabStringKeys.IssueBarcodesHint);
        PagePrevious = localiser.Text(Features.Variants.VariantsTabStringKeys.PagePrevious);
        PageNext = localiser.Text(Features.Variants.VariantsTabStringKeys.PageNext);
        GiveBarcodes = localiser.Text(Features.Variants.VariantsTabStringKeys.GiveBarcodes);
        BarcodeHeader = localiser.Text(Features.Variants.VariantsTabStringKeys.BarcodeHeader);
        BarcodeOnSave = localiser.Text(Features.Variants.VariantsTabStringKeys.BarcodeOnSave);
        BarcodeType = localiser.Text(Features.Variants.VariantsTabStringKeys.BarcodeType);
        BarcodeGive = localiser.Text(Features.Variants.VariantsTabStringKeys.BarcodeGive);
        BarcodeGiveName = localiser.Text(Features.Variants.VariantsTabStringKeys.BarcodeGiveName);
        FilterAll = localiser.Text(Features.Variants.VariantsTabStringKeys.FilterAll);
        FilterClear = localiser.Text(Features.Variants.VariantsTabStringKeys.FilterClear);
        FilterLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.FilterLabel);
        BulkLabel = localiser.Text(Features.Variants.VariantsTabStringKeys.BulkLabel);
        BulkHint = localiser.Text(Features.Variants.VariantsTabStringKeys.BulkHint);
        // The default stock levels are filled into the hint once, here, as the named fields warn,
        // point and quantity.
        LevelDefaultsHint = localiser.Text(Features.Variants.VariantsTabStringKeys.LevelDefaultsHint, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["warn"] = Application.Catalog.VariantLevelDefaults.MinimumText,
            ["point"] = Application.Catalog.VariantLevelDefaults.ReorderPointText,
            ["quantity"] = Application.Catalog.VariantLevelDefaults.ReorderQuantityText,
        });
    }

    /// <summary>Gets the attributes filter's own word.</summary>
    public string AttributesLabel { get; }

    /// <summary>Gets the attributes filter's placeholder.</summary>
    public string AttributesPlaceholder { get; }

    /// <summary>Gets the small cue naming what the filter suggests.</summary>
    public string AttributesSearch { get; }

    /// <summary>Gets the small cue saying the text matches no attribute.</summary>
    public string AttributesNoMatches { get; }

    /// <summary>Gets the word on the button clearing the filter with the mouse.</summary>
    public string AttributesClear { get; }

    /// <summary>Gets the offer to make a new attribute.</summary>
    public string NewAttribute { get; }

    /// <summary>Gets the heading the tab's notes are under.</summary>
    public string Heading { get; }

    /// <summary>Gets the secondary offer that opens manage.</summary>
    public string ManageAttributes { get; }

    /// <summary>Gets the word on the add-attribute action.</summary>
    public string AddAttribute { get; }

    /// <summary>Gets the heading the attribute strips are under.</summary>
    public string AttributesHeading { get; }

    /// <summary>Gets the segment naming the list view.</summary>
    public string ViewList { get; }

    /// <summary>Gets the segment naming the matrix view.</summary>
    public string ViewMatrix { get; }

    /// <summary>Gets the word for the Enter key in the offer cues.</summary>
    public string KeyEnter { get; }

    /// <summary>Gets the word for the Escape key in the offer cues.</summary>
    public string KeyEscape { get; }

    /// <summary>Gets the first-attribute offer's own lead cue.</summary>
    public string FirstAttributeLead { get; }

    /// <summary>Gets the note shown with a new attribute.</summary>
    public string NewAttributeNote { get; }

    /// <summary>Gets the name row's word above the box.</summary>
    public string NameLabel { get; }

    /// <summary>Gets the values row's word above the box.</summary>
    public string ValuesLabel { get; }

    /// <summary>Gets the cue under the values box.</summary>
    public string ValuesHint { get; }

    /// <summary>Gets the save-the-attribute button's word.</summary>
    public string CreateAndAdd { get; }

    /// <summary>Gets the word dressing the mandatory tick.</summary>
    public string Required { get; }

    /// <summary>Gets the add-a-value action's word.</summary>
    public string AddValue { get; }

    /// <summary>Gets the value box's placeholder.</summary>
    public string NewValuePlaceholder { get; }

    /// <summary>Gets the label-code tag's own cue.</summary>
    public string LabelCodeLabel { get; }

    /// <summary>Gets the word clarifying what the label code is for.</summary>
    public string LabelCodeHint { get; }

    /// <summary>Gets the label code box's placeholder.</summary>
    public string LabelCodePlaceholder { get; }

    /// <summary>Gets the word on the button that takes a value off.</summary>
    public string TakeOff { get; }

    /// <summary>Gets the word for "this one is on the product".</summary>
    public string ValueInUse { get; }

    /// <summary>Gets the chip-group's own cue.</summary>
    public string LeftOutLabel { get; }

    /// <summary>Gets the button that takes a value off with the mouse.</summary>
    public string LeaveOut { get; }

    /// <summary>Gets the placeholder asking for a default stock.</summary>
    public string StockPlaceholder { get; }

    /// <summary>Gets the button that puts a removed value back.</summary>
    public string PutBack { get; }

    /// <summary>Gets the footnote saying a value was copied from the product.</summary>
    public string CopiedNote { get; }

    /// <summary>Gets the tick turning barcodes issuing on.</summary>
    public string IssueBarcodes { get; }

    /// <summary>Gets the cue under that tick.</summary>
    public string IssueBarcodesHint { get; }

    /// <summary>Gets the word on the button one step back the rows.</summary>
    public string PagePrevious { get; }

    /// <summary>Gets the word on the button one step on along the rows.</summary>
    public string PageNext { get; }

    /// <summary>Gets the word on the button generating barcodes.</summary>
    public string GiveBarcodes { get; }

    /// <summary>Gets the word marking the barcode column.</summary>
    public string BarcodeHeader { get; }

    /// <summary>Gets the footnote saying the codes come to stay when the product is saved.</summary>
    public string BarcodeOnSave { get; }

    /// <summary>Gets the prompt an empty barcode box shows.</summary>
    public string BarcodeType { get; }

    /// <summary>Gets the matrix's generate button's word.</summary>
    public string BarcodeGive { get; }

    /// <summary>Gets the generate button's named word.</summary>
    public string BarcodeGiveName { get; }

    /// <summary>Gets the all button's word.</summary>
    public string FilterAll { get; }

    /// <summary>Gets the clear button's word.</summary>
    public string FilterClear { get; }

    /// <summary>Gets the filter choice's own cue.</summary>
    public string FilterLabel { get; }

    /// <summary>Gets the bulk area's own cue.</summary>
    public string BulkLabel { get; }

    /// <summary>Gets the cue under the bulk tick.</summary>
    public string BulkHint { get; }

    /// <summary>Gets the cue naming the default stock levels.</summary>
    public string LevelDefaultsHint { get; }

    /// <summary>
    /// The search line's own cue, naming the value an Enter would pick.
    /// </summary>
    /// <param name="name">The leading match.</param>
    public string SelectHint(string name)
    {
        // The name is read again on each call, because the text depends on what is typed.
        return localiser.Text(Features.Variants.VariantsTabStringKeys.ValueSelectHint, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = name,
        });
    }

    /// <summary>
    /// The search line's own cue when nothing matches, naming what an Enter makes.
    /// </summary>
    /// <param name="name">The typed name.</param>
    public string CreateHint(string name)
    {
        return localiser.Text(Features.Variants.VariantsTabStringKeys.ValueCreateHint, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = name,
        });
    }
}

/// <summary>
/// One value's tick in a variant row's pick list, bound one way into the chip.
/// </summary>
[EditionFeature(Feature.VariantClothingShoes)]
public sealed class VariantTick : INotifyPropertyChanged
{
    private bool isTicked;

    /// <summary>
    /// Builds a tick, taking whatever the caller says.
    /// </summary>
    /// <param name="isTicked">Whether the value is on the product already.</param>
    public VariantTick(bool isTicked)
    {
        this.isTicked = isTicked;
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets a value indicating whether the value is on the product.
    /// </summary>
    public bool IsTicked
    {
        get => isTicked;

        set
        {
            // The change is raised only when the value actually changes, so setting the same value
            // again raises nothing.
            if (isTicked == value)
            {
                return;
            }

            isTicked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTicked)));
        }
    }
}

/// <summary>
/// Looks for a value by name, makes a new one when none fits, and puts it on the
/// row already picked.
/// </summary>
[EditionFeature(Feature.VariantClothingShoes)]
public sealed class VariantValueMaker
{
    private readonly Func<Application.Security.UserActor> actor;
    private readonly Application.Catalog.SaveAttributeValueOperation saveValue;
    private readonly Status.INotifier notifier;
    private readonly ILocaliser localiser;
    private readonly Func<bool> mayMake;
    private readonly Action<Action> applyMade;
    private readonly bool answersOffThread;
    private int busy;
    private volatile bool answered;

    /// <summary>
    /// Builds the maker over the page's guarded save.
    /// </summary>
    /// <param name="actor">Reads who is at the form this time.</param>
    /// <param name="saveValue">The guarded write a new value goes through.</param>
    /// <param name="notifier">The banner the make lands on.</param>
    /// <param name="localiser">Reads the words the banner says.</param>
    /// <param name="mayMake">Whether the value permission is held.</param>
    /// <param name="applyMade">How a finished make lands on the page.</param>
    /// <param name="answersOffThread">
    /// <see langword="true"/> when <paramref name="mayMake"/> must be run on a worker
    /// and read back from a flag.
    /// </param>
    /// <exception cref="ArgumentNullException">A required argument is <see langword="null"/>.</exception>
    public VariantValueMaker(
        Func<Application.Security.UserActor> actor,
        Application.Catalog.SaveAttributeValueOperation saveValue,
        Status.INotifier notifier,
        ILocaliser localiser,
        Func<bool> mayMake,
        Action<Action>? applyMade = null,
        bool answersOffThread = false)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(saveValue);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(mayMake);

        this.actor = actor;
        this.saveValue = saveValue;
        this.notifier = notifier;
        this.localiser = localiser;
        this.mayMake = mayMake;
        // By default the made value is applied in place, on whatever thread the await came back
        // to.
        this.applyMade = applyMade ?? (run =>
        {
            run();
        });
        this.answersOffThread = answersOffThread;
    }

    /// <summary>
    /// Raised when a value has been made and put on the row.
    /// </summary>
    public event EventHandler? Made;

    /// <summary>
    /// Gets a value indicating whether the value permission is held.
    /// </summary>
    public bool CanMake => answersOffThread ? answered : mayMake();

    /// <summary>
    /// Asks whether the value permission is held, on a worker; the property reads
    /// back what came back.
    /// </summary>
    /// <param name="cancellationToken">Ends the wait.</param>
    public async System.Threading.Tasks.Task RefreshCanMakeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // In direct mode CanMake calls mayMake itself each time it is read, so there is nothing to
        // store here.
        if (!answersOffThread)
        {
            return;
        }

        // The check runs on a worker, and the await comes back to the caller's context before the
        // flag is set. The flag is volatile so that CanMake reads the latest answer.
        bool held = await System.Threading.Tasks.Task.Run(mayMake, cancellationToken).ConfigureAwait(true);
        answered = held;
    }

    /// <summary>
    /// Picks the value the text matches, or makes it and picks it, on the row whose
    /// box it is typed into. A second press while the first is still writing does
    /// nothing.
    /// </summary>
    /// <param name="attribute">The row the value is picked or made onto.</param>
    /// <param name="cancellationToken">Ends the write.</param>
    /// <returns>
    /// <see langword="true"/> when the value ended up on the row; <see langword="false"/>
    /// when the text was empty, the permission was missed, or the write was refused.
    /// </returns>
    public async System.Threading.Tasks.Task<bool> AddAsync(VariantAttributeViewModel attribute, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attribute);

        // The permission is checked first. In off-thread mode this reads the flag left by the last
        // RefreshCanMakeAsync, which stays false until that method has finished at least once.
        if (!CanMake)
        {
            return false;
        }

        string typed = attribute.NewValueText.Trim();
        if (typed.Length == 0)
        {
            return false;
        }

        // A name that is already on the row is picked instead of being made again, so no write
        // takes place.
        VariantValueViewModel? existing = attribute.FindMatch(typed);
        if (existing is not null)
        {
            existing.IsChosen = true;
            attribute.ClearNewValue();
            return true;
        }

        // This guard keeps a second press from starting another write while the first is still
        // running. It is set only after the match check, so picking a value that already exists
        // never blocks and is never blocked.
        if (System.Threading.Interlocked.Exchange(ref busy, 1) == 1)
        {
            return false;
        }

        try
        {
            return await MakeAndTickAsync(attribute, typed, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // The guard is released even when the write throws or is cancelled, so a failed make
            // never locks the box.
            System.Threading.Interlocked.Exchange(ref busy, 0);
        }
    }

    /// <summary>
    /// Writes a new value, takes a further short code when the first collides and a
    /// further label code when the label code collides, and returns the value that
    /// took, whether the guard refused the write, the verdict and the holder.
    /// </summary>
    /// <param name="actorNow">Who is at the form.</param>
    /// <param name="operation">The save through the permission and the log.</param>
    /// <param name="attributeUid">The attribute the value belongs to.</param>
    /// <param name="name">The typed name.</param>
    /// <param name="labelCode">The derived code.</param>
    /// <param name="displayOrder">Where the value sorts.</param>
    /// <param name="codesHeld">The codes the picker shows already.</param>
    /// <param name="cancellationToken">Ends the write.</param>
    internal static async System.Threading.Tasks.Task<(Domain.Catalog.ProductAttributeValue? Made, bool Refused, CatalogEditVerdict Verdict, Guid Holder)> MakeValueAsync(
        Application.Security.UserActor actorNow,
        Application.Catalog.SaveAttributeValueOperation operation,
        Guid attributeUid,
        string name,
        string labelCode,
        int displayOrder,
        IReadOnlyCollection<string> codesHeld,
        System.Threading.CancellationToken cancellationToken)
    {
        // The seed is at most six ASCII letters or digits. A name with none of them, such as one
        // written only in another script, falls back to "V".
        string seed = SuggestCode(name, 6);
        if (seed.Length == 0)
        {
            seed = "V";
        }

        // Up to 30 short codes are tried. The first is the seed itself and later ones carry a
        // number from 2 upward, so a seed of "RED" gives "RED", "RED2", "RED3" and so on through
        // "RED30". If all 30 collide, the result is AttributeValueCodeConflict with no holder.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            string code = attempt == 0 ? seed : seed + (attempt + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Codes the picker already shows are skipped without a write, and the comparison
            // ignores case. A clash that only the catalogue knows about is caught further down,
            // when the write comes back with AttributeValueCodeConflict.
            if (codesHeld.Contains(code, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            string label = string.Empty;
            // This value is never read while still default. The inner loop always runs at least
            // once and assigns it before the first check.
            Application.Security.GuardedOutcome<Application.Catalog.CatalogEditOutcome> result = default!;
            // Label-code alternatives 0 through 9 are tried for each short code, so one short code
            // can cost up to ten writes. When all ten collide, `result` keeps the last conflict
            // verdict. That verdict then falls through and is returned as the label-code conflict,
            // together with its holder.
            for (int alternative = 0; alternative <= 9; alternative++)
            {
                label = Domain.Catalog.ValueLabelCode.Alternative(labelCode, alternative);
                result = await operation.InvokeAsync(
                    actorNow,
                    new ProductAttributeValue
                    {
                        Uid = Guid.Empty,
                        AttributeUid = attributeUid,
                        Name = name,
                        Code = code,
                        LabelCode = label,
                        DisplayOrder = displayOrder,
                    },
                    cancellationToken).ConfigureAwait(false);

                // Only a label code collision gets a further alternative.
                if (result.Verdict != Application.Security.GuardVerdict.Executed
                    || result.Result.Verdict != CatalogEditVerdict.LabelCodeTaken)
                {
                    break;
                }
            }

            // A guard refusal is reported through the Refused flag alone. The verdict slot holds
            // Succeeded only as a filler, so callers must check Refused before they read the
            // verdict.
            if (result.Verdict != Application.Security.GuardVerdict.Executed)
            {
                return (null, true, CatalogEditVerdict.Applied, Guid.Empty);
            }

            if (result.Result.Verdict == CatalogEditVerdict.Applied)
            {
                // The value handed back is rebuilt from the inputs and the Uid the write returned.
                // Its label code is the normalised form of the alternative that took, which may
                // differ from the derived one.
                return (new ProductAttributeValue
                    {
                        Uid = result.Result.ProductUid,
                        AttributeUid = attributeUid,
                        Name = name,
                        Code = code,
                        LabelCode = Domain.Catalog.ValueLabelCode.Normalise(label),
                        DisplayOrder = displayOrder,
                    }, false, CatalogEditVerdict.Applied, Guid.Empty);
            }

            // Only a short-code clash moves on to the next code. Any other failure is returned
            // straight away, together with the Uid the result names as holder.
            if (result.Result.Verdict != CatalogEditVerdict.LabelCodeTaken)
            {
                return (null, false, result.Result.Verdict, result.Result.ProductUid);
            }
        }

        return (null, false, CatalogEditVerdict.LabelCodeTaken, Guid.Empty);
    }

    /// <summary>
    /// Writes the value, opens it on the row and ticks it once the catalogue has it.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> MakeAndTickAsync(
        VariantAttributeViewModel attribute,
        string name,
        System.Threading.CancellationToken cancellationToken)
    {
        string labelCode = Domain.Catalog.ValueLabelCode.Derive(name);

        Application.Security.UserActor acting = actor();
        Application.Catalog.SaveAttributeValueOperation operation = saveValue;
        Guid attributeUid = attribute.Attribute.Uid;
        // The new value sorts after the highest display order on the row. An empty row starts at
        // 0, and orders 0, 3 and 7 give 8.
        int order = attribute.Values.Count == 0
            ? 0
            : attribute.Values.Max(each => each.Value.DisplayOrder) + 1;
        // The inputs are read here on the calling thread, before the write moves to a worker. The
        // worker then sees only this snapshot and never touches the view model.
        string[] taken = attribute.Values.Select(each => each.Value.Code).ToArray();
        (Domain.Catalog.ProductAttributeValue? made, bool refused, CatalogEditVerdict verdict, Guid holder) = await System.Threading.Tasks.Task.Run(
            () => MakeValueAsync(acting, operation, attributeUid, name, labelCode, order, taken, cancellationToken),
            cancellationToken).ConfigureAwait(true);

        if (made is null)
        {
            if (verdict == CatalogEditVerdict.LabelCodeTaken)
            {
                // The name of the value holding the code is found only among the values this row
                // shows. When the holder is not among them, the message gets an empty name.
                string occupant = attribute.Values.FirstOrDefault(each => each.Value.Uid == holder)?.Name ?? string.Empty;
                attribute.SetLabelCodeProblem(localiser.Text(
                    Features.Variants.VariantsTabStringKeys.LabelCodeTaken,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["code"] = labelCode,
                        ["name"] = occupant,
                    }));
                return false;
            }

            if (verdict == CatalogEditVerdict.LabelCodeInvalid)
            {
                attribute.SetLabelCodeProblem(localiser.Text(
                    Features.Variants.VariantsTabStringKeys.LabelCodeInvalid,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["max"] = 4.ToString(CultureInfo.InvariantCulture),
                    }));
                return false;
            }

            // Failures other than the two label-code cases end up in the banner. They are split
            // into a refusal by the guard and a general write failure.
            notifier.Warning(refused
                ? localiser.Text(ProductsStringKeys.RefusedNotPermitted)
                : localiser.Text(Features.Variants.VariantsTabStringKeys.WriteFailed));
            return false;
        }

        // Adding the value goes through applyMade so the host decides where it runs. Clearing the
        // box, the banner and the Made event all follow it directly.
        applyMade(() =>
        {
            attribute.AddMade(made);
        });
        attribute.ClearNewValue();
        notifier.Info(localiser.Text(
            Features.Variants.VariantsTabStringKeys.ValueMade,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = made.Name,
                ["attribute"] = attribute.Name,
            }));
        Made?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Derives an upper-case code from the ASCII letters and digits in a name.
    /// </summary>
    /// <param name="name">The value's name.</param>
    /// <param name="length">The longest code produced.</param>
    /// <returns>
    /// The code, or an empty string when the name carries no ASCII letter or digit.
    /// </returns>
    internal static string SuggestCode(string name, int length)
    {
        ArgumentNullException.ThrowIfNull(name);

        var characters = new System.Text.StringBuilder();
        string trimmed = name.Trim();
        for (int index = 0; index < trimmed.Length; index++)
        {
            char character = trimmed[index];
            // Spaces, punctuation and non-ASCII letters are dropped, and ASCII letters are
            // upper-cased with the invariant culture.
            if (char.IsAsciiLetterOrDigit(character))
            {
                characters.Append(char.ToUpperInvariant(character));
                // Characters are counted only once they are kept, so `length` limits the code and
                // not the input. Searching "Navy Blue" with a limit of 6 gives "NAVYBL".
                if (characters.Length == length)
                {
                    break;
                }
            }
        }

        return characters.ToString();
    }
}
