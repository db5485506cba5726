using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The item-picker query over the product library: a typed search, or a code match for a
/// scanned barcode.
/// </summary>
public interface ILibraryPicking
{
    Task<LibraryPickResult> SearchAsync(string text, int limit, CancellationToken cancellationToken = default);

    /// <summary>The scanner path: one pick, or none.</summary>
    Task<LibraryPick?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>Every pick matching this code. By default the single pick of
    /// <see cref="FindByCodeAsync"/>; empty when nothing matches.</summary>
    public async Task<LibraryPickResult> FindAllByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // The continuation does not need the caller's synchronization context, so it is not
        // resumed on it.
        var pick = await FindByCodeAsync(code, cancellationToken).ConfigureAwait(false);
        // A hit becomes a one-item result with Total 1 and every display text empty. A miss
        // returns the shared None result, so callers always get a result and never null.
        return pick is null
            ? LibraryPickResult.None
            : new LibraryPickResult([pick], 1, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>A full pick by item token. Null if absent.</summary>
    LibraryPick? Find(Guid itemUid);

    /// <summary>Make packs from the lines the operator chose; each result carries the made
    /// product or the failure to report.</summary>
    Task<IReadOnlyList<LibraryMade>> MakeAsync(IReadOnlyList<LibraryMakeLine> lines, CancellationToken cancellationToken = default);

    void Refresh();
}

/// <summary>One packaging offered for a library item.</summary>
public sealed record LibraryPackPick(string UnitCode, string Name, string Abbreviation, long Factor, decimal? PriceHint, string Note, bool IsDefaultBuy = false);

/// <summary>
/// Picks and Total are separate fields, so a result can report a Total that differs from the number
/// of Picks it holds.
/// </summary>
public sealed record LibraryPickResult(IReadOnlyList<LibraryPick> Picks, int Total, string HeaderText, string CountText, string ExpandedCountText, string MoreText, string FooterText)
{
    /// <summary>
    /// This is one shared instance with an empty list and a zero total. It is the empty answer of
    /// FindAllByCodeAsync.
    /// </summary>
    public static LibraryPickResult None { get; } = new([], 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
}

/// <summary>One pack the operator chose from the pick list: which item, the prices typed for it,
/// and optionally the pack unit with per-unit prices and sizes keyed by unit code.</summary>
public sealed record LibraryMakeLine(Guid ItemUid, decimal? SellingPrice, decimal? Mrp, decimal? Cost, bool AllowNoPrice,
    string PackUnit = "", IReadOnlyDictionary<string, decimal>? PackPrices = null, IReadOnlyDictionary<string, long>? PackSizes = null);

/// <summary>One made pack: its token and its product's, or the failure to report.</summary>
public sealed record LibraryMade(Guid ItemUid, Guid? ProductUid, string FailureText, Guid? ParentProductUid = null);
