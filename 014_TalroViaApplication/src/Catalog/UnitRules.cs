using System.Globalization;
using System.Text;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

internal static class UnitRules
{
    internal const int MaximumCodeLength = 32;

    /// <summary>
    /// A unit is shipped when its code matches a shipped one, whatever its other fields.
    /// </summary>
    internal static bool IsShipped(UnitDefinition unit) => ShippedUnits.ByCode(unit.Code) is not null;

    /// <summary>
    /// Null becomes empty, which IsValidCode rejects.
    /// </summary>
    internal static string NormaliseCode(string? code) => (code ?? string.Empty).Trim().ToLowerInvariant();

    // Sketch the code from the name: letters and digits kept, spaces, hyphens and underscores
    // turned into the separator.
    internal static string DeriveCode(string name)
    {
        var builder = new StringBuilder();
        // Characters outside a–z and 0–9, other than separators, are dropped: "m²" gives "m".
        var trimmed = name.Trim().ToLowerInvariant();

        foreach (var character in trimmed)
        {
            if (character is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(character);
            }
            else if (char.IsWhiteSpace(character) || character is '-' or '_')
            {
                // Runs are not collapsed: "fl  oz" gives "fl__oz". The result may be empty or
                // longer than 32, so check it with IsValidCode.
                builder.Append('_');
            }
        }

        // The separators are kept only between characters: both ends are cut, so a name opening
        // with a space or a hyphen sketches the bare word, not an underscore in front of it.
        return builder.ToString().Trim('_');
    }

    // Lowercase letters, digits and the separator, not opening with the separator.
    internal static bool IsValidCode(string code)
        => code.Length is > 0 and <= MaximumCodeLength
           && code[0] != '_'
           && code.All(static each => each is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Pipe-joined; fields containing '|' make the text ambiguous to split.
    /// </summary>
    internal static string Describe(UnitDefinition unit)
        => string.Join(
            '|',
            unit.Code,
            unit.Name,
            unit.Abbreviation,
            unit.DecimalPlaces.ToString(CultureInfo.InvariantCulture),
            unit.Class.ToString(),
            unit.IsArchived ? "archived" : "active");
}
