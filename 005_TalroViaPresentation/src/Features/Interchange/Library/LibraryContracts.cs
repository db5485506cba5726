using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// A picker option (preview choice).
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryChoice(string Value, string Label);

/// <summary>
/// A source scope (preview choice).
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibrarySourceChoice(Guid? Uid, string Label);

/// <summary>
/// Guard verdict plus the payload (preview).
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryCall<T>(GuardVerdict Verdict, T? Result)
    where T : class;

/// <summary>
/// Picker-side facts the dialog needs about a pack level.
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryPackFacts(string Code, int Factor,
    decimal? PriceHint, bool IsBought = true, bool IsDefaultBuy = false);

/// <summary>
/// Picker-side facts the dialog needs about an Option combination.
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryOptionFacts(Guid ItemUid, string RowLabel,
    string ColumnLabel, decimal? PriceHint, decimal? MrpHint, bool Available);

/// <summary>
/// The item's packs and option combinations; None holds neither (preview).
/// </summary>
[EditionFeature(Feature.ItemLibrary)]
public sealed record LibraryItemFacts(
    IReadOnlyList<LibraryPackFacts> Packs,
    IReadOnlyList<LibraryOptionFacts> Options)
{
    /// <summary>
    /// One shared instance stands for an item with no packs and no option combinations, so callers
    /// get empty lists rather than null. Both arrays are empty and never change, which lets every
    /// caller reuse the same value. A check that both lists are empty, or a comparison with None by
    /// value, tells a blank item apart.
    /// </summary>
    public static LibraryItemFacts None { get; } = new(
        Array.Empty<LibraryPackFacts>(),
        Array.Empty<LibraryOptionFacts>());
}
