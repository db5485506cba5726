using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>What a name typed once into an empty cell asks about.</summary>
/// <param name="ColumnIds">The sheet's columns.</param>
/// <param name="Take">How many suggestions are asked for.</param>
[EditionFeature(Feature.BulkCreateFromSheet)]
public sealed record BulkCreateSuggestRequest(string Text, IReadOnlyList<string> ColumnIds, int Take = 3,
    BulkCreateTakenItems? Taken = null, bool CarryOptions = true)
{
    /// <summary>How many characters of what was typed it takes before anything is asked of the catalogue.</summary>
    public const int MinimumLength = 3;

    /// <summary>Suggestions a single keystroke may draw.</summary>
    public const int MaximumSuggestions = 3;

    /// <summary>Existing catalogue products shown ahead of the suggested new ones.</summary>
    public const int MaximumExisting = 2;
}

/// <summary>One typing suggestion: either a catalogue product to reuse or a product worth creating.</summary>
[EditionFeature(Feature.BulkCreateFromSheet)]
public sealed record BulkCreateSuggestion(Guid ItemUid, string Name, string Brand,
    decimal? CataloguePrice, IReadOnlyDictionary<string, string> Fill, string Barcode = "", string Sku = "",
    bool IsFamily = false, IReadOnlyList<BulkCreateSuggestedOption>? Options = null, int OptionsLeftOut = 0);
