using System.Globalization;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Serialises the typed value an edit held into the <c>bulk_edit_change</c> table's single
/// text column, and back. The value set is closed, so a reader is an exhaustive
/// <c>switch</c> against a plain text format. NULL stands for an empty value.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public static class BulkEditValueCodec
{
    /// <summary>Separates a state value from the pack qualifier riding after it.</summary>
    private const char PackStateMark = '|';

    /// <summary>Encodes a value; an empty value encodes as <c>null</c>.</summary>
    public static string? Encode(BulkEditValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Empty is checked before the kind switch, so the kind-specific accessors below are only
        // reached when they hold a value.
        if (value.IsEmpty)
        {
            return null;
        }

        // Every numeric form uses the invariant culture so the stored text parses the same
        // whatever culture the till runs under.
        return value.Kind switch
        {
            BulkEditValueKind.Text => value.Text,
            // Minor units rather than a major number, so a round trip recomposes the exact
            // integer regardless of the currency's decimal places.
            BulkEditValueKind.Money => value.Money!.Value.ScaledUnits.ToString(CultureInfo.InvariantCulture),
            // Converted to the base unit; the unit is recovered from the product when read back.
            BulkEditValueKind.Quantity => value.Quantity!.Value.ToBase().ScaledUnits.ToString(CultureInfo.InvariantCulture),
            BulkEditValueKind.Reference => value.Reference!.Value.ToString("N", CultureInfo.InvariantCulture),
            BulkEditValueKind.Code => value.Code,
            BulkEditValueKind.Flag => value.Flag!.Value ? "1" : "0",
            BulkEditValueKind.State => ((int)value.State!.Value).ToString(CultureInfo.InvariantCulture),
            BulkEditValueKind.Percent => value.Percent!.Value.ToString(CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(value), value.Kind, "Unknown bulk edit value kind."),
        };
    }

    /// <summary>Decodes one text back into a value of the column's kind.</summary>
    /// <remarks>
    /// <paramref name="currency"/> and <paramref name="quantityUnit"/> come from the caller
    /// rather than the text. <paramref name="quantityUnit"/> may be <c>null</c> when the kind
    /// cannot need it.
    /// </remarks>
    public static BulkEditValue Decode(BulkEditValueKind kind, string? text, Currency currency, Unit? quantityUnit)
    {
        // A state value may carry a pack qualifier after its own enum text (`0|s1d1`). Strip
        // it before parsing; the qualifier is read back from the raw text where it matters.
        if (kind == BulkEditValueKind.State && text is not null)
        {
            // Only the first separator counts; everything after it is the qualifier, so the state
            // text itself must never contain the mark.
            var mark = text.IndexOf(PackStateMark);
            if (mark >= 0)
            {
                // A text that starts with the mark has no state of its own, so it decodes as the
                // empty state rather than failing the integer parse.
                text = mark == 0 ? null : text[..mark];
            }
        }

        if (text is null)
        {
            // A NULL text becomes the kind's empty value, so an empty value written as NULL by
            // Encode comes back as an empty value of the same kind.
            return Empty(kind);
        }

        return kind switch
        {
            BulkEditValueKind.Text => BulkEditValue.OfText(text),
            BulkEditValueKind.Money => BulkEditValue.OfMoney(Money.FromScaledUnits(long.Parse(text, CultureInfo.InvariantCulture), currency)),
            BulkEditValueKind.Quantity => BulkEditValue.OfQuantity(Quantity.FromScaledUnits(
                long.Parse(text, CultureInfo.InvariantCulture),
                quantityUnit ?? throw new ArgumentException("A quantity needs the product's base unit to be decoded.", nameof(quantityUnit)))),
            BulkEditValueKind.Reference => BulkEditValue.OfReference(Guid.ParseExact(text, "N")),
            BulkEditValueKind.Code => BulkEditValue.OfCode(text),
            BulkEditValueKind.Flag => BulkEditValue.OfFlag(text == "1"),
            BulkEditValueKind.State => BulkEditValue.OfState((ProductState)int.Parse(text, CultureInfo.InvariantCulture)),
            BulkEditValueKind.Percent => BulkEditValue.OfPercent(decimal.Parse(text, CultureInfo.InvariantCulture)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown bulk edit value kind."),
        };
    }

    /// <summary>
    /// Tags a state value's text with a pack's <c>IsSold</c> and <c>IsDefaultSell</c>
    /// qualifier. A <see cref="BulkEditValueKind.State"/> text is otherwise a bare enum value;
    /// the qualifier is carried after a separator so the round trip keeps both bits.
    /// <paramref name="encoded"/> must be the plain encoded state value.
    /// </summary>
    public static string WithPackState(string encoded, bool isSold, bool isDefaultSell)
        => $"{encoded}|s{(isSold ? '1' : '0')}d{(isDefaultSell ? '1' : '0')}";

    /// <summary>
    /// Reads a state value's pack qualifier, or <c>null</c> when the text carries none.
    /// </summary>
    public static (bool IsSold, bool IsDefaultSell)? PackStateOf(string? text)
    {
        var mark = text?.IndexOf(PackStateMark) ?? -1;
        // The qualifier has a fixed shape of five characters after the separator, "s?d?", so
        // "0|s1d0" is accepted while "0|s1" or "0|x1d0" yields null.
        if (text is null || mark < 0 || text.Length != mark + 5 || text[mark + 1] != 's' || text[mark + 3] != 'd')
        {
            return null;
        }

        // Any character other than '1' in a bit position reads as false, so "0|s2d1" gives (false,
        // true).
        return (text[mark + 2] == '1', text[mark + 4] == '1');
    }

    /// <summary>A kind's empty value — what a NULL text decodes to.</summary>
    public static BulkEditValue Empty(BulkEditValueKind kind) => kind switch
    {
        BulkEditValueKind.Text => BulkEditValue.OfText(null),
        BulkEditValueKind.Money => BulkEditValue.OfMoney(null),
        BulkEditValueKind.Quantity => BulkEditValue.OfQuantity(null),
        BulkEditValueKind.Reference => BulkEditValue.OfReference(null),
        BulkEditValueKind.Code => BulkEditValue.OfCode(null),
        BulkEditValueKind.Flag => new BulkEditValue { Kind = BulkEditValueKind.Flag },
        BulkEditValueKind.State => new BulkEditValue { Kind = BulkEditValueKind.State },
        BulkEditValueKind.Percent => BulkEditValue.OfPercent(null),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown bulk edit value kind.")
    };
}
