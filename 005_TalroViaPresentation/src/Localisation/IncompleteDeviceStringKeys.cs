using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the Incomplete devices screen — its sentences,
/// banners and column names — in the shared catalogue, beside the card screen's keys, so a
/// translation turns the whole stocking surface together.
/// </summary>
/// <remarks>
/// The two spelled forms (<see cref="CompleteName"/>, <see cref="CardCompleteProduct"/>) carry
/// the verb-spelling rule of every fact sentence: spell the imperative where it opens something.
/// </remarks>
[EditionFeature(Feature.AdvancedInventory)]
public static class IncompleteDeviceStringKeys
{
    /// <summary> "incomplete" — a row's corner pill, an owed badge's tooltip lead. </summary>
    public static readonly ResourceKey Chip = ResourceKey.For("devices.incomplete.chip");

    /// <summary> "{0} waiting" — the shell's left-rail count glass (2f-7 2e39). </summary>
    public static readonly ResourceKey Notice = ResourceKey.For("devices.incomplete.notice");

    /// <summary> "waiting" — the adjacent list's leftmost column (2f-7 2e39; was "entries"). </summary>
    public static readonly ResourceKey ColumnLeft = ResourceKey.For("devices.incomplete.column_left");

    /// <summary> "came in" — the adjacent list's entered column. </summary>
    public static readonly ResourceKey ColumnCameIn = ResourceKey.For("devices.incomplete.column_came_in");

    /// <summary> "one needs a min price here" — the adjacent row's teaching chip (one leader). </summary>
    public static readonly ResourceKey LeftPrice = ResourceKey.For("devices.incomplete.left_price");

    /// <summary> "one needs a product here" — the adjacent row's teaching chip (one leader). </summary>
    public static readonly ResourceKey LeftProduct = ResourceKey.For("devices.incomplete.left_product");

    /// <summary> "product" — the incomplete row's middle chip, naming the missing product. </summary>
    public static readonly ResourceKey ProductChip = ResourceKey.For("devices.incomplete.product_chip");

    /// <summary> "Complete {0}: give it a {1}." — a stop with a product that still needs a minimum price (2f-7 2e10 self-teaching tails). </summary>
    public static readonly ResourceKey Complete = ResourceKey.For("devices.incomplete.complete");

    /// <summary> "min price" — the spelled verb tail. </summary>
    public static readonly ResourceKey CompleteName = ResourceKey.For("devices.incomplete.complete_name");

    /// <summary> "Complete it to see which waiting rows this one helps." — the empty state's followed plea. </summary>
    public static readonly ResourceKey Empty = ResourceKey.For("devices.incomplete.empty");

    /// <summary> "Complete {0} {1}" — the Complete card's title. </summary>
    public static readonly ResourceKey CardTitle = ResourceKey.For("devices.complete.title");

    /// <summary> "{0} will help complete {1}." — the help sentence. </summary>
    public static readonly ResourceKey CardSentence = ResourceKey.For("devices.complete.sentence");

    /// <summary> "Cost {0} per unit. The min price stays {1}." — the cost addendum. </summary>
    public static readonly ResourceKey CardCost = ResourceKey.For("devices.complete.cost");

    /// <summary> "Complete {0} {1}." — the save button. </summary>
    public static readonly ResourceKey CardSave = ResourceKey.For("devices.complete.save");

    /// <summary> "Ctrl + Enter" — the save button's corner key hint. </summary>
    public static readonly ResourceKey CardKeyEnter = ResourceKey.For("devices.complete.key_enter");

    /// <summary> "{0} is complete now." — the saved confirmation. </summary>
    public static readonly ResourceKey CardSaved = ResourceKey.For("devices.complete.saved");

    /// <summary> "Not saved. {0} is still incomplete." — the save that left the row waiting. </summary>
    public static readonly ResourceKey CardNotSaved = ResourceKey.For("devices.complete.not_saved");

    /// <summary> "It stays incomplete until {0} has a product." — the card's host missing product too (2f-7 2e11). </summary>
    public static readonly ResourceKey CardProductToo = ResourceKey.For("devices.complete.product_too");

    /// <summary> "Give {0} a product and its min price here." — the card's host missing only its product. </summary>
    public static readonly ResourceKey CardProductOnly = ResourceKey.For("devices.complete.product_only");

    /// <summary> "complete the product" — a stop chain's product predecessor clause. </summary>
    public static readonly ResourceKey CardCompleteProduct = ResourceKey.For("devices.complete.complete_product");

    /// <summary> "A minimum price is required." — the refusal when a save leaves its own host missing the price (2f-7 2e11). </summary>
    public static readonly ResourceKey CardPriceRequired = ResourceKey.For("devices.complete.price_required");
}
