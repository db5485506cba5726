/*
 * Turns an import file summary into the name-matching cards of the products import, and decides
 * what the outcome page shows afterwards. Each kind of unmatched name (unit, new or ambiguous
 * category, brand, attribute value, tax group) becomes a card of rows, each with choices and an
 * optional suggestion. A row's choice calls OnNameChosen, which recounts suggestions on cards of
 * that kind. BuildNameMap later collects the chosen values into one map for the import. A language
 * change rebuilds the cards from the kept summary and restores earlier choices. The outcome
 * properties switch to a combined product-and-picture result once a picture run started here has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Interchange.Products;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The products import, end to end: a while to look, then names, then the
/// pictures -- and the same page while those run, so the run lives where the
/// import lives.
/// </summary>
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    /// <summary>
    /// Keeps the summary so a language change can rebuild from it. Cards come in a fixed order
    /// (units, new categories, ambiguous categories, brands, values, tax groups), and a card is
    /// added only when its list is non-empty.
    /// </summary>
    private void BuildNames(ImportFileSummary summary)
    {
        namesSummary = summary;
        var cards = new List<NameCard>(6);
        // Both "leave" and "create" carry a null value. BuildNameMap skips rows whose selected
        // value is null, so either choice puts nothing in the map for that name.
        var leave = new NameChoice(Text(ProductsImportV2StringKeys.NamesLeave), null);
        var create = new NameChoice(Text(ProductsImportV2StringKeys.NamesCreate), null);
        // An empty string, unlike null, is a real value. BuildNameMap records it, so "no category"
        // reaches the import as an explicit mapping to "".
        var noCategory = new NameChoice(Text(ProductsImportV2StringKeys.ProductsNoCategory), string.Empty);
        var noBrand = new NameChoice(Text(ProductsImportV2StringKeys.ProductsNoBrand), string.Empty);

        if (summary.UnknownUnits.Count > 0)
        {
            // One list shared by every unit row: "leave" first, then the shop's units in the order
            // UnitOrdering.PieceFirst gives by code.
            List<NameChoice> choices =
            [
                leave,
                .. UnitOrdering.PieceFirst(summary.ShopUnits, unit => unit.Code)
                    .Select(unit => new NameChoice(UnitText(unit), unit.Code)),
            ];
            // Only the unit card gets the extra line and note texts; the other cards leave them
            // empty.
            cards.Add(Card(
                NameKind.Unit,
                summary.UnknownUnits.Select(each => Row(NameKind.Unit, string.Empty, each, choices)),
                ProductsImportV2StringKeys.NamesUnitsHeading,
                ProductsImportV2StringKeys.NamesUnitsLine,
                ProductsImportV2StringKeys.NamesUnitsNote));
        }

        if (summary.NewCategories.Count > 0)
        {
            List<NameChoice> choices =
            [
                create,
                noCategory,
                .. summary.ShopCategoryPaths.Select(path => new NameChoice(path, path)),
            ];
            cards.Add(Card(
                NameKind.CategoryNew,
                summary.NewCategories.Select(each => Row(NameKind.CategoryNew, string.Empty, each, choices)),
                ProductsImportV2StringKeys.NamesCategoriesNewHeading));
        }

        // Unlike the other cards, each row builds its own choices from that name's candidates,
        // with "no category" last. The suggestion is passed as null, so these rows never offer
        // one.
        if (summary.AmbiguousCategories.Count > 0)
        {
            cards.Add(Card(
                NameKind.CategorySeveral,
                summary.AmbiguousCategories.Select(each =>
                {
                    List<NameChoice> choices =
                    [
                        leave,
                        .. each.Candidates.Select(path => new NameChoice(path, path)),
                        noCategory,
                    ];
                    return Row(
                        NameKind.CategorySeveral,
                        string.Empty,
                        new ImportNameToMatch(each.Typed, each.Rows, null),
                        choices);
                }),
                ProductsImportV2StringKeys.NamesCategoriesSeveralHeading));
        }

        if (summary.NewBrands.Count > 0)
        {
            List<NameChoice> choices =
            [
                create,
                noBrand,
                .. summary.ShopBrands.Select(brand => new NameChoice(brand, brand)),
            ];
            cards.Add(Card(
                NameKind.Brand,
                summary.NewBrands.Select(each => Row(NameKind.Brand, string.Empty, each, choices)),
                ProductsImportV2StringKeys.NamesBrandsHeading));
        }

        if (summary.NewAttributeValues.Count > 0)
        {
            // The value card's rows mix attribute heading rows with match rows, grouped by
            // attribute.
            cards.Add(Card(
                NameKind.Value,
                ValueRowsOf(summary, create),
                ProductsImportV2StringKeys.NamesValuesHeading));
        }

        if (summary.UnknownTaxGroups.Count > 0)
        {
            List<NameChoice> choices =
            [
                leave,
                .. summary.ShopTaxGroups.Select(group => new NameChoice(group.Name, group.Name)),
            ];
            cards.Add(Card(
                NameKind.TaxGroup,
                summary.UnknownTaxGroups.Select(each => Row(NameKind.TaxGroup, string.Empty, each, choices)),
                ProductsImportV2StringKeys.NamesTaxHeading));
        }

        nameCards = cards;
        // New attributes are not matched. They only become plain lines naming the attribute and
        // its row count.
        newOptionNames =
        [
            .. summary.NewAttributes.Select(each => Localiser.Text(
                ProductsImportV2StringKeys.NamesAttributeLine,
                Args([
                    ("attribute", each.Name),
                    ("rows", Counted(ProductsImportV2StringKeys.NamesRows, each.Rows)),
                ]))),
        ];
    }

    /// <summary>
    /// A lazy iterator, so it runs when Card copies the rows. Values are grouped by attribute in
    /// first-seen order: (Colour, Red), (Size, L), (Colour, Blue) yields heading Colour, Red, Blue,
    /// then heading Size, L. Choices are "create" plus the shop's values for that attribute, so an
    /// attribute unknown to the shop offers only "create".
    /// </summary>
    private IEnumerable<object> ValueRowsOf(ImportFileSummary summary, NameChoice create)
    {
        // Keeps first-appearance order separately, because enumeration order of the dictionary is
        // not something to rely on.
        var order = new List<string>();
        var byAttribute = new Dictionary<string, List<ImportValueToMatch>>(StringComparer.Ordinal);
        foreach (var value in summary.NewAttributeValues)
        {
            if (!byAttribute.TryGetValue(value.Attribute, out var values))
            {
                values = new List<ImportValueToMatch>();
                byAttribute[value.Attribute] = values;
                order.Add(value.Attribute);
            }
            values.Add(value);
        }

        foreach (var attribute in order)
        {
            List<NameChoice> choices = [create];
            if (summary.ShopAttributeValues.TryGetValue(attribute, out var shopValues))
            {
                choices.AddRange(shopValues.Select(shopValue => new NameChoice(shopValue, shopValue)));
            }

            yield return new NameHeadingRow(attribute);
            foreach (var each in byAttribute[attribute])
            {
                yield return Row(
                    NameKind.Value,
                    attribute,
                    new ImportNameToMatch(each.Typed, each.Rows, each.Suggestion),
                    choices);
            }
        }
    }

    /// <summary>
    /// The rows are copied once into the card, which evaluates lazy sequences such as ValueRowsOf
    /// here. A missing line or note becomes an empty string, and the suggestion count is set before
    /// the card is returned.
    /// </summary>
    private NameCard Card(
        NameKind kind,
        IEnumerable<object> rows,
        ResourceKey heading,
        ResourceKey? line = null,
        ResourceKey? note = null)
    {
        var card = new NameCard(
            Words,
            kind,
            Text(heading),
            line is { } lineKey ? Text(lineKey) : string.Empty,
            note is { } noteKey ? Text(noteKey) : string.Empty,
            [.. rows])
        {
            UseAll = UseAllSuggestions,
        };
        RefreshSuggestions(card);
        return card;
    }

    /// <summary>
    /// The suggestion is resolved by exact ordinal comparison with a choice's value. A suggestion
    /// of "Kg" does not match a choice "kg", leaving the suggestion null and both use texts empty.
    /// "Leave" and "create" have null values, so they can never be the suggestion. Each row is
    /// wired to OnNameChosen.
    /// </summary>
    private NameMatchRow Row(
        NameKind kind,
        string attribute,
        ImportNameToMatch name,
        IReadOnlyList<NameChoice> choices)
    {
        var wanted = name.Suggestion;
        var suggestion = wanted is null
            ? null
            : choices.FirstOrDefault(each => string.Equals(each.Value, wanted, StringComparison.Ordinal));
        var useText = suggestion is null
            ? string.Empty
            : Localiser.Text(
                ProductsImportV2StringKeys.NamesUseSuggestion,
                Args([("suggestion", suggestion.Text)]));
        var useName = suggestion is null
            ? string.Empty
            : Localiser.Text(
                ProductsImportV2StringKeys.NamesUseSuggestionName,
                Args([("typed", name.Typed), ("suggestion", suggestion.Text)]));
        return new NameMatchRow(
            kind,
            attribute,
            name.Typed,
            name.Rows,
            Counted(ProductsImportV2StringKeys.NamesRows, name.Rows),
            choices,
            suggestion,
            useText,
            useName,
            Localiser.Text(ProductsImportV2StringKeys.NamesPickName, Args([("typed", name.Typed)])),
            OnNameChosen);
    }

    /// <summary>
    /// Falls back to the code when the unit has no name. The abbreviation is added through the
    /// localised pattern only when it is non-empty.
    /// </summary>
    private string UnitText(ImportShopUnit unit)
    {
        var name = unit.Name.Length > 0 ? unit.Name : unit.Code;
        if (unit.Abbreviation.Length <= 0)
        {
            return name;
        }
        return Localiser.Text(
            ProductsImportV2StringKeys.NamesUnitChoice,
            Args([("name", name), ("abbreviation", unit.Abbreviation)]));
    }

    /// <summary>
    /// Only cards of the changed row's kind are recounted. CategoryNew and CategorySeveral are
    /// different kinds, so a choice on one category card does not recount the other.
    /// </summary>
    private void OnNameChosen(NameMatchRow changed)
    {
        foreach (var card in nameCards)
        {
            if (card.Kind == changed.Kind)
            {
                RefreshSuggestions(card);
            }
        }
        ResetCheck();
        NotifyWizard();
    }

    /// <summary>
    /// Applies every row's suggestion, then recounts the card once and resets the check before
    /// telling the wizard.
    /// </summary>
    private void UseAllSuggestions(NameCard card)
    {
        foreach (var row in card.Matches)
        {
            var suggestion = row.Suggestion;
            if (suggestion is not null)
            {
                row.Choose(suggestion, false);
            }
        }
        RefreshSuggestions(card);
        ResetCheck();
        NotifyWizard();
    }

    /// <summary>
    /// Counts rows that still offer a suggestion; that count and its formatted text drive the
    /// card's "use all" action.
    /// </summary>
    private void RefreshSuggestions(NameCard card)
    {
        var count = card.Matches.Count(row => row.OffersSuggestion);
        card.SetSuggestions(
            count,
            Localiser.Text(
                ProductsImportV2StringKeys.NamesUseAll,
                Args([("count", services.Formatter.Count(count))])));
    }

    /// <summary>
    /// Builds one dictionary per kind, keyed by the typed name; rows with a null selection are left
    /// out.
    /// </summary>
    private ImportNameMap BuildNameMap()
    {
        var units = new Dictionary<string, string>(StringComparer.Ordinal);
        var categories = new Dictionary<string, string>(StringComparer.Ordinal);
        var brands = new Dictionary<string, string>(StringComparer.Ordinal);
        var taxGroups = new Dictionary<string, string>(StringComparer.Ordinal);
        // Values are keyed by (attribute, typed) because the same value text can appear under
        // several attributes.
        var values = new Dictionary<(string, string), string>();
        foreach (var card in nameCards)
        {
            foreach (var row in card.Matches)
            {
                var chosen = row.Selected.Value;
                if (chosen is null)
                {
                    continue;
                }
                switch (row.Kind)
                {
                    case NameKind.Unit:
                        units[row.Typed] = chosen;
                        break;
                    // Both category kinds write into one dictionary. If a typed name appears on
                    // both cards, the later ambiguous card's choice wins.
                    case NameKind.CategoryNew:
                    case NameKind.CategorySeveral:
                        categories[row.Typed] = chosen;
                        break;
                    case NameKind.Brand:
                        brands[row.Typed] = chosen;
                        break;
                    case NameKind.TaxGroup:
                        taxGroups[row.Typed] = chosen;
                        break;
                    // Everything not named above, which here is NameKind.Value, goes into the
                    // values map.
                    default:
                        values[(row.Attribute, row.Typed)] = chosen;
                        break;
                }
            }
        }
        return new ImportNameMap(units, categories, brands, taxGroups, values);
    }

    /// <summary>
    /// Choice texts are localised, so the cards are rebuilt from the stored summary. Without a
    /// summary there is nothing to rebuild.
    /// </summary>
    private void RebuildNamesInNewLanguage()
    {
        if (namesSummary is not { } summary)
        {
            return;
        }

        // Saves each row's selected value by key before BuildNames replaces the cards.
        var kept = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var card in nameCards)
        {
            foreach (var row in card.Matches)
            {
                kept[NameKey(row)] = row.Selected.Value;
            }
        }

        BuildNames(summary);

        foreach (var card in nameCards)
        {
            foreach (var row in card.Matches)
            {
                // A choice is restored only if it was non-null and a choice with the same value
                // still exists. Otherwise the row keeps what BuildNames gave it.
                if (kept.TryGetValue(NameKey(row), out var value) && value != null)
                {
                    var choice = row.Choices.FirstOrDefault(
                        each => string.Equals(each.Value, value, StringComparison.Ordinal));
                    if (choice is not null)
                    {
                        row.Choose(choice, false);
                    }
                }
            }
            RefreshSuggestions(card);
        }
        NotifyNames();
    }

    private static string NameKey(NameMatchRow row) =>
        string.Join('\u0001', (int)row.Kind, row.Attribute, row.Typed);

    /// <summary>
    /// Clears everything BuildNames set, plus the read state and message, then refreshes every
    /// names binding.
    /// </summary>
    private void ForgetNames()
    {
        namesGeneration++;
        namesRead = StepRead.NotRun;
        namesMessage = string.Empty;
        namesSummary = null;
        nameCards = new List<NameCard>();
        newOptionNames = Array.Empty<string>();
        NotifyNames();
    }

    /// <summary>
    /// Raises a change for each property derived from the names state, so bindings refresh together
    /// after a build or reset.
    /// </summary>
    private void NotifyNames()
    {
        Notify(nameof(ShowNames));
        Notify(nameof(IsReadingNames));
        Notify(nameof(HasNames));
        Notify(nameof(NamesMessage));
        Notify(nameof(HasNamesMessage));
        Notify(nameof(NameCards));
        Notify(nameof(HasNameCards));
        Notify(nameof(NewOptionLines));
        Notify(nameof(HasNewOptions));
        Notify(nameof(HasNoNames));
        Notify(nameof(HasNamesRouting));
        Notify(nameof(NamesRoutingText));
        Notify(nameof(ShowNamesNone));
        Notify(nameof(NamesReady));
        Notify(nameof(NextDisabledReason));
    }

    /// <summary>
    /// A picture run counts as this page's own only when it was launched from here and is shown.
    /// </summary>
    private bool PicturesBelongHere =>
        pictureLaunch is { Started: true } && PictureRun is { IsShown: true };

    /// <summary>
    /// Trace: a run started here and still active gives the run. A run started here and finished
    /// gives null, because PictureResultRun shows it instead. A shown run not started here always
    /// gives the run.
    /// </summary>
    public PictureRunViewModel? OutcomePictureRun =>
        HasOutcome
        && PictureRun is { IsShown: true } run
        && (run.IsActive || !PicturesBelongHere)
            ? run
            : null;

    /// <summary>
    /// The plain outcome card is hidden only while this page's own picture run is active.
    /// </summary>
    public bool ShowOutcomeCard =>
        HasOutcome && (!PicturesBelongHere || !PictureRun.IsActive);

    public bool HasPictureResult =>
        HasOutcome && PicturesBelongHere && PictureRun.IsFinal;

    public PictureRunViewModel? PictureResultRun =>
        HasPictureResult ? PictureRun : null;

    /// <summary>
    /// Success is lowered to a warning only when this page's finished picture run has status
    /// Stopped; every other case keeps the outcome's tone.
    /// </summary>
    public ResultTone ShownTone
    {
        get
        {
            if (!HasPictureResult
                || PictureRun.Snapshot.Status != PictureImportStatus.Stopped
                || outcomeTone != ResultTone.Success)
            {
                return outcomeTone;
            }
            return ResultTone.Warning;
        }
    }

    /// <summary>
    /// With both counts above zero, the headline combines them. With no pictures, the import
    /// headline stays. With 0 products and 12 pictures, the plural picture heading for 12 is used.
    /// </summary>
    public string ShownHeadline
    {
        get
        {
            if (!HasPictureResult)
            {
                return outcomeHeadline;
            }
            var products = outcomeResult?.Created ?? 0;
            var pictures = PictureRun.AddedCount;
            if (products > 0 && pictures > 0)
            {
                return Localiser.Text(
                    ProductPicturesImportStringKeys.DoneHeadline,
                    Args([
                        ("products", Localiser.Plural(
                            ProductPicturesImportStringKeys.DoneHeadlineProducts,
                            products,
                            CountArgs(products))),
                        ("pictures", Localiser.Plural(
                            ProductPicturesImportStringKeys.DoneHeadlinePictures,
                            pictures,
                            CountArgs(pictures))),
                    ]));
            }
            if (pictures <= 0)
            {
                return outcomeHeadline;
            }
            return Localiser.Plural(ProductPicturesImportStringKeys.DoneHeading, pictures, CountArgs(pictures));
        }
    }

    public string ShownMessage
    {
        get
        {
            if (!HasPictureResult)
            {
                return outcomeMessage;
            }
            // Picture sentences come before the outcome parts. If both are empty, the plain
            // outcome message is used.
            List<string> parts = [.. PictureRun.ResultSentences(), .. outcomeParts];
            return parts.Count != 0 ? string.Join(" ", parts) : outcomeMessage;
        }
    }

    /// <summary>
    /// Products, pictures and not-added tiles always appear; a time tile is added only when the run
    /// has elapsed text.
    /// </summary>
    public IReadOnlyList<ResultTile> ShownTiles
    {
        get
        {
            if (!HasPictureResult)
            {
                return OutcomeTiles;
            }
            var run = PictureRun;
            var formatter = services.Formatter;
            List<ResultTile> tiles =
            [
                new ResultTile(
                    Text(ProductPicturesImportStringKeys.DoneTileProducts),
                    formatter.Count(outcomeResult?.Created ?? 0),
                    null,
                    StatTone.Neutral),
                new ResultTile(
                    Text(ProductPicturesImportStringKeys.DoneTilePictures),
                    formatter.Count(run.AddedCount),
                    null,
                    StatTone.Neutral),
                new ResultTile(
                    Text(ProductPicturesImportStringKeys.DoneTileNotAdded),
                    formatter.Count(run.NotAddedCount),
                    null,
                    StatTone.Neutral),
            ];
            if (run.ElapsedText.Length > 0)
            {
                tiles.Add(new ResultTile(
                    Text(ProductPicturesImportStringKeys.DoneTileTime),
                    run.ElapsedText,
                    null,
                    StatTone.Neutral));
            }
            return tiles;
        }
    }

    public string ShownPrimary
    {
        get
        {
            if (!HasPictureResult)
            {
                return OutcomePrimary;
            }
            // The primary action is offered only when the run allows seeing products; otherwise
            // its text is empty.
            return PictureRun.CanSeeProducts ? PictureRun.SeeProductsText : string.Empty;
        }
    }

    public string ShownSecondary
    {
        get
        {
            if (!HasPictureResult)
            {
                return OutcomeSecondary;
            }
            return CanDownloadAdded ? Text(ProductPicturesImportStringKeys.DoneDownload) : string.Empty;
        }
    }

    /// <summary>
    /// Download is offered only when the last selection has at least one write unit.
    /// </summary>
    public bool CanDownloadAdded =>
        HasPictureResult && lastSelection?.WriteUnits is { Count: > 0 };

    public bool ShowImportAnother => HasPictureResult;

    public string ImportAnotherText => Text(SetupImportStringKeys.DoneSecondary);

    public bool ShowDone => HasPictureResult;

    public string DoneText => Text(SetupImportStringKeys.DonePrimary);

    public string DoneKey => PictureRun?.EnterKey ?? string.Empty;

    /// <summary>
    /// The picture run is dismissed only in the picture-result state; the outcome is finished
    /// either way.
    /// </summary>
    public void CompleteOutcome()
    {
        if (HasPictureResult)
        {
            PictureRun?.Dismiss();
        }
        FinishOutcome();
    }

    /// <summary>
    /// Returns whether the key was handled, so a false result leaves the key to other handlers.
    /// </summary>
    public bool CompleteOutcomeFromKey()
    {
        if (!ShowDone)
        {
            return false;
        }
        CompleteOutcome();
        return true;
    }

    /// <summary>
    /// The landing page uses its own run, and other pages use OutcomePictureRun. That is null once
    /// this page's run has finished, so Stop then returns false.
    /// </summary>
    public bool StopPictureRun()
    {
        var run = IsLanding ? LandingPictureRun : OutcomePictureRun;
        if (run is not { CanStop: true })
        {
            return false;
        }
        run.Stop();
        return true;
    }
}
