using System.Globalization;
using System.Text;
using TalroVia.Domain.Catalog;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The canonical identity of a variant.
///
/// Over the value uids in <b>attribute catalogue order</b>, joined by "|" — never over labels, which
/// may repeat within a group.
///
/// Zero coordinates is the empty string.
/// </summary>
public static class VariantKey
{
    private const char Separator = '|';

    /// <summary>
    /// <paramref name="coordinates"/> rendered in the order <paramref name="order"/> gives their
    /// attribute uids — the catalogue's attribute order. A coordinate whose attribute is missing from
    /// <paramref name="order"/> sorts after every catalogued attribute, ordered by its attribute uid.
    /// </summary>
    public static string Render(
        IReadOnlyList<VariantCoordinate> coordinates,
        IReadOnlyDictionary<Guid, int> order)
    {
        ArgumentNullException.ThrowIfNull(coordinates);
        ArgumentNullException.ThrowIfNull(order);

        if (coordinates.Count == 0) return string.Empty;

        // Unknown attributes share int.MaxValue, and the ThenBy on attribute uid keeps their order
        // stable. This means the same set of coordinates always renders the same key, whatever
        // order it arrives in.
        var ordered = coordinates
            .OrderBy(each => order.TryGetValue(each.AttributeUid, out var position) ? position : int.MaxValue)
            .ThenBy(each => each.AttributeUid);

        var builder = new StringBuilder();
        foreach (var coordinate in ordered)
        {
            if (builder.Length > 0) builder.Append(Separator);
            // The "N" format writes 32 hex digits with no hyphens, so the "|" separator never
            // appears inside a part.
            builder.Append(coordinate.ValueUid.ToString("N", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
