/*
 * Builds and checks the per-pack price boxes for one library item on a purchase line. The
 * constructor makes a row for the item's own unit and one per pack, smallest first. Refresh then
 * reads the line's current unit, price and MRP through the callbacks and works out a per-own-unit
 * MRP ceiling and a price suggestion. It gives every row its asked state, refusal and seed.
 * SetSizes swaps in new pack factors before refreshing, and ToMap collects the typed prices;
 * within this class Refresh runs only from those two places, so a change on the line needs another
 * call to it.
 */
#nullable enable annotations

using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>The Library-Buying row's ask: one price per pack it comes in, each one typed in its own box.
/// A pack's hint is its own price hint, else the own unit's hint times the pack's factor. A blank bigger
/// pack is offered a suggestion from the own unit's price, and a price above the MRP is refused.</summary>
public sealed class LibraryPackPricesBlock
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    /// <summary>
    /// Not readonly because SetSizes replaces it with a copy holding the new pack factors, which
    /// FactorOfPack then reads.
    /// </summary>
    private LibraryPackPriceSource item;
    private readonly string ownUnitCode;
    /// <summary>
    /// These three are read again on every Refresh, so each pass sees the line as it stands then.
    /// </summary>
    private readonly Func<string> lineUnit;
    private readonly Func<Money?> linePrice;
    private readonly Func<Money?> lineMrp;

    public LibraryPackPricesBlock(
        ILocaliser localiser,
        IValueFormatter formatter,
        LibraryPick item,
        Func<string> lineUnit,
        Func<Money?> linePrice,
        Func<Money?> lineMrp,
        Action typed)
        : this(localiser, formatter, LibraryPackPriceSource.Of(item), lineUnit, linePrice, lineMrp, typed)
    {
    }

    public LibraryPackPricesBlock(
        ILocaliser localiser,
        IValueFormatter formatter,
        LibraryPackPriceSource item,
        Func<string> lineUnit,
        Func<Money?> linePrice,
        Func<Money?> lineMrp,
        Action typed)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(lineUnit);
        ArgumentNullException.ThrowIfNull(linePrice);
        ArgumentNullException.ThrowIfNull(lineMrp);
        ArgumentNullException.ThrowIfNull(typed);
        this.localiser = localiser;
        this.formatter = formatter;
        this.item = item;
        this.lineUnit = lineUnit;
        this.linePrice = linePrice;
        this.lineMrp = lineMrp;
        ownUnitCode = item.OwnUnitCode;

        // The own unit comes first with factor 1, and it is the row the suggestion for bigger
        // packs is read from.
        var rows = new List<LibraryPackPriceRow>(item.Packs.Count + 1)
        {
            new(localiser, formatter, ownUnitCode, item.OwnUnitName, 1, item.PriceHint, typed),
        };
        foreach (var pack in item.Packs.OrderBy(each => each.Factor))
        {
            // Example: own hint 2.50 and a pack of 12 with no hint of its own gives a hint of
            // 30.00.
            var hint = pack.PriceHint ?? (item.PriceHint is { } own ? own * pack.Factor : null);
            rows.Add(new LibraryPackPriceRow(localiser, formatter, pack.UnitCode, pack.Name, pack.Factor, hint, typed));
        }
        Rows = rows;
        Refresh();
    }

    public IReadOnlyList<LibraryPackPriceRow> Rows { get; }

    public string Title => localiser.Text(CatalogueLibraryBuyingStringKeys.PackPricesTitle);

    public string Hint => localiser.Text(CatalogueLibraryBuyingStringKeys.PackPricesHint);

    /// <summary>Some row is missing its price.</summary>
    public bool HasMissing => Rows.Any(row => row.IsMissing);

    public string MissingNames => string.Join(", ", Rows.Where(row => row.IsMissing).Select(row => row.Name));

    public string FirstProblem => Rows.Where(row => row.IsAsked && row.Problem.Length > 0).Select(row => row.Problem).FirstOrDefault() ?? string.Empty;

    public void Refresh()
    {
        var currency = formatter.Profile.Currency;
        // A null unit from the callback falls back to the own unit.
        var line = lineUnit() ?? ownUnitCode;
        var own = IsUnit(line, ownUnitCode);
        // An unknown pack code gets 1 from FactorOfPack, and Max keeps the divisor below at least
        // 1.
        var factor = own ? 1 : Math.Max(FactorOfPack(line), 1);
        decimal? mrp = null;
        // The line's MRP is for the line's unit, so it is divided down to one own unit. Example: a
        // box of 12 with MRP 120 gives 10. Only when there is no positive line MRP is the item's
        // hint used, and it is taken as already per own unit.
        if (lineMrp() is { } lineMrpPaid && lineMrpPaid.ScaledUnits > 0)
        {
            mrp = lineMrpPaid.ToDecimal() / factor;
        }
        else if (item.MrpHint is { } hint && hint > 0)
        {
            mrp = hint;
        }
        decimal? suggestion = null;
        // When the line is in the own unit, the own row is not asked, so the suggestion comes from
        // the line's price. Otherwise it comes from what was typed in the own row.
        if (own)
        {
            if (linePrice() is { } paid && paid.ScaledUnits > 0)
            {
                suggestion = paid.ToDecimal();
            }
        }
        else if (Rows.FirstOrDefault(row => IsUnit(row, ownUnitCode)) is { } ownRow
                 && Typed(ownRow, currency) is { } paid2 && paid2.ScaledUnits > 0)
        {
            suggestion = paid2.ToDecimal();
        }
        foreach (var row in Rows)
        {
            // The row for the line's own unit is not asked, since the line already carries that
            // price.
            var forLine = !IsUnit(row, line);
            var refusal = string.Empty;
            Money? seed = null;
            var suggestedText = string.Empty;
            // Blank or unparseable text gets no refusal here.
            if (forLine && row.Box.Text.Trim().Length > 0 && row.Box.TryGetMoney(currency, out var pack))
            {
                if (pack.ScaledUnits <= 0)
                {
                    refusal = localiser.Text(PurchasePriceStringKeys.ErrorAmount);
                }
                else if (mrp is { } ceiling
                         && pack.ToDecimal() > Math.Round(ceiling * row.Factor, 4, MidpointRounding.AwayFromZero))
                {
                    refusal = GoodsReceivedText.Say(
                        localiser,
                        PurchasePriceStringKeys.ErrorAboveMrp,
                        ("mrp", row.Amount(Math.Round(ceiling * row.Factor, currency.DecimalPlaces, MidpointRounding.AwayFromZero))));
                }
            }
            // Only blank boxes of packs bigger than one unit get a seed. Example: an own price of
            // 2.50 on a pack of 6 seeds 15.00.
            if (forLine && row.Factor > 1 && row.Box.Text.Trim().Length == 0 && suggestion is { } paid)
            {
                // Suggest gives null when Money cannot hold the value, and then no suggestion text
                // is shown.
                seed = Suggest(paid * row.Factor, currency);
                suggestedText = seed is { } suggested
                    ? localiser.Text(CatalogueLibraryBuyingStringKeys.PackPricesSuggested, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["price"] = formatter.Amount(suggested),
                    })
                    : string.Empty;
            }
            row.Apply(forLine, refusal, seed, suggestedText);
        }
    }

    /// <summary>Takes corrected pack sizes: each pack row counts, suggests and caps at its new size.</summary>
    public void SetSizes(IReadOnlyDictionary<string, long> sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        // Codes are matched ignoring case, so two keys that differ only by case make this
        // constructor throw. Codes with no matching pack are ignored.
        var byCode = new Dictionary<string, long>(sizes, StringComparer.OrdinalIgnoreCase);
        item = item with
        {
            Packs = [.. item.Packs.Select(pack => byCode.TryGetValue(pack.UnitCode, out var factor) ? pack with { Factor = factor } : pack)],
        };
        // Rows keep their first order and hints after a resize; only their factors change.
        foreach (var row in Rows)
        {
            if (byCode.TryGetValue(row.UnitCode, out var factor)) row.Factor = factor;
        }

        Refresh();
    }

    public IReadOnlyDictionary<string, decimal>? ToMap()
    {
        var currency = formatter.Profile.Currency;
        var map = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Only asked rows with a positive typed price go in, keyed by unit code. The method
        // returns null, not an empty map, when none qualify.
        foreach (var row in Rows.Where(row => row.IsAsked))
        {
            if (Typed(row, currency) is { } price && price.ScaledUnits > 0)
            {
                map[row.UnitCode] = price.ToDecimal();
            }
        }
        return map.Count == 0 ? null : map;
    }

    private static Money? Typed(LibraryPackPriceRow row, Currency currency)
        => row.Box.Text.Trim().Length > 0 && row.Box.TryGetMoney(currency, out var price) ? price : null;

    private static Money? Suggest(decimal value, Currency currency)
    {
        try
        {
            return Money.FromDecimal(Math.Round(value, currency.DecimalPlaces, MidpointRounding.AwayFromZero), currency);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private long FactorOfPack(string unitCode)
        => item.Packs.FirstOrDefault(pack => string.Equals(pack.UnitCode, unitCode, StringComparison.OrdinalIgnoreCase))?.Factor ?? 1;

    private static bool IsUnit(LibraryPackPriceRow row, string unitCode) => IsUnit(row.UnitCode, unitCode);

    private static bool IsUnit(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>What <see cref="LibraryPackPricesBlock"/> reads of an item: its own unit, its price and MRP hints,
/// and each pack it comes in.</summary>
public sealed record LibraryPackPriceSource(
    string OwnUnitCode,
    string OwnUnitName,
    decimal? PriceHint,
    decimal? MrpHint,
    IReadOnlyList<LibraryPackPriceSourcePack> Packs)
{
    /// <summary>The ask one catalogue pick makes: its own unit (else its base unit), its hints, and each of its packs.</summary>
    public static LibraryPackPriceSource Of(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The name falls back from the own unit's name to the base unit's name, then to the base
        // unit's short form.
        var own = item.OwnUnitName.Length > 0 ? item.OwnUnitName : item.BaseUnitName.Length > 0 ? item.BaseUnitName : item.BaseUnitShort;
        return new LibraryPackPriceSource(
            (item.OwnUnit ?? item.BaseUnit).Code,
            own,
            item.PriceHint,
            item.MrpHint,
            [.. item.Packs.Select(pack => new LibraryPackPriceSourcePack(pack.UnitCode, pack.Name, pack.Factor, pack.PriceHint))]);
    }
}

/// <summary>One pack for <see cref="LibraryPackPricesBlock"/>: its unit, its name, its own size,
/// and its own price hint, if any.</summary>
public sealed record LibraryPackPriceSourcePack(string UnitCode, string Name, long Factor, decimal? PriceHint);
