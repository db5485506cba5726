using System.Globalization;
using TalroVia.Core.Interchange;
using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// How the generated workbook speaks: sheet names, headers, instructions, and problem keys in the shop's language, the key itself where the
/// translation has no words for it.
/// </summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
internal sealed class ImportWorkbookWords(Func<string, string> text)
{
    /// <summary>The words behind <paramref name="key"/>, the key itself if it has none.</summary>
    internal string Text(string key)
    {
        string words = text(key);
        // A null or empty translation falls back to the key, so a missing entry shows the key
        // instead of a blank cell.
        return string.IsNullOrEmpty(words) ? key : words;
    }

    /// <summary>A sheet's name in the shop's language, made valid as an Excel sheet name.</summary>
    internal string Sheet(string key) => Xlsx.SheetName(Text(key));

    /// <summary>The words with every <c>{name}</c> filled in.</summary>
    internal string Fill(string key, params (string Token, string Value)[] values)
    {
        string words = Text(key);
        foreach ((string token, string value) in values)
        {
            // Tokens are replaced in the order given and ordinally, so a value containing another
            // "{token}" can be replaced again by a later pair.
            words = words.Replace("{" + token + "}", value, StringComparison.Ordinal);
        }

        return words;
    }

    /// <summary>The words with <c>{count}</c> filled in with the invariant digits of <paramref name="count"/>.</summary>
    internal string Count(string key, int count) => Fill(key, ("count", count.ToString(CultureInfo.InvariantCulture)));

    /// <summary>A code's digits.</summary>
    internal static string Digits(int value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Small <see cref="XlsxCell"/> builders the workbook sheets share.</summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
internal static class ImportCells
{
    /// <summary>
    /// A cell carries either text or a number, never both; a blank cell carries neither.
    /// </summary>
    internal static XlsxCell Text(string text, XlsxCellStyle style = XlsxCellStyle.Plain) => new(text, null, style);

    internal static XlsxCell Number(decimal value, XlsxCellStyle style = XlsxCellStyle.Plain) => new(null, value, style);

    internal static XlsxCell Blank() => new(null, null, XlsxCellStyle.Plain);
}
