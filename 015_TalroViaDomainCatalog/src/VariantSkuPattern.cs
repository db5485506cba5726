using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The variant SKU auto-derive rule: a tenant-configurable naming pattern rendered
/// into each generate-all cell's SKU — the working precedent is the MSSQL apparel reference,
/// <c>[Sku_Number]-S</c>: the parent's SKU plus a size-code suffix. The pattern defaults to
/// <c>{PARENT}-{CODES}</c>, wire-compatible with 1.1 preview (the parent SKU plus the axis member
/// codes); the recommended apparel pattern is simply <c>{PARENT}-{CODES}</c> when every axis member
/// has short codes. Empty segments (a parent without a SKU, an unfilled code) collapse so no
/// dangling separators remain; a leading/trailing separator is trimmed.
/// </summary>
/// <remarks>Edition: Rich — the derive rule is intensity that prices with the variant
/// stack; the UI entry points are edition-gated alongside the catalog variant
/// editors. Pure functions, no I/O.</remarks>
[EditionFeature(Feature.Rich)]
public static class VariantSkuPattern
{
    /// <summary>The parent-SKU placeholder token.</summary>
    public const string ParentToken = "{PARENT}";

    /// <summary>The joined axis-member-codes placeholder token (joined with
    /// <see cref="CodeSeparator"/>).</summary>
    public const string CodesToken = "{CODES}";

    /// <summary>The 1.1 wire-default pattern: parent SKU, hyphen, member codes.</summary>
    public const string Default = ParentToken + "-" + CodesToken;

    /// <summary>The fixed separator between the member codes when {CODES} is a single composed
    /// segment (an apparel row's SKU is {PARENT}-{CODES}; a colour-only leg keeps the parent's
    /// bare SKU, with no hyphen before a missing code). The pattern's own
    /// separator characters stay literal, so a custom convention can keep hyphens instead.</summary>
    private const string CodeSeparator = "-";

    /// <summary>
    /// Renders the pattern for one variant: <paramref name="parentSku"/> is the parent's SKU (or
    /// null/empty when the parent has none) and <paramref name="codes"/> the axis member codes in
    /// axis-priority order (Size then Color; a blank entry collapses). Blank pattern ⇒ the wire
    /// <see cref="Default"/>. The result is uppercased like a barcode and never keeps a dangling
    /// token or separator; it may be empty (no parent SKU, no codes — but then the tri-state's
    /// iv.b cannot fire, since the {CODES} form is structurally invalid for a coded template).
    /// </summary>
    public static string Render(string? pattern, string? parentSku, IReadOnlyList<string> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);

        var template = string.IsNullOrWhiteSpace(pattern) ? Default : pattern.Trim();
        // Blank or whitespace-only codes are dropped before joining, so ["S", " ", "RED"] joins to
        // "S-RED" rather than "S--RED".
        var joinedCodes = string.Join(CodeSeparator, codes.Where(each => !string.IsNullOrWhiteSpace(each)).Select(each => each.Trim()));

        var rendered = new StringBuilder(template);
        // A null parent SKU renders as empty, and the separator pass below then removes the hyphen
        // it leaves behind.
        rendered.Replace(ParentToken, (parentSku ?? string.Empty).Trim());
        // The parent token is replaced first, so a parent SKU that itself contains "{CODES}" is
        // expanded again here.
        rendered.Replace(CodesToken, joinedCodes);
        var collapsed = rendered.ToString();

        // A token that rendered empty can leave a doubled or dangling separator ("A-" from
        // "{PARENT}-{CODES}" with no codes) — collapse each run to one separator, then trim the edges.
        while (collapsed.Contains(CodeSeparator + CodeSeparator, StringComparison.Ordinal))
        {
            collapsed = collapsed.Replace(CodeSeparator + CodeSeparator, CodeSeparator, StringComparison.Ordinal);
        }

        // Only hyphens are trimmed from the edges, after whitespace. Other literal characters in a
        // custom pattern, such as a trailing "_", are kept.
        var trimmed = collapsed.Trim().Trim(CodeSeparator[0]).ToUpperInvariant();
        return trimmed.Length > 0 ? trimmed : string.Empty;
    }

    /// <summary>
    /// <c>true</c> when the (blank⇒default) pattern names the axis member codes — i.e. a coded
    /// template makes a missing axis code loud (the tri-state's iv.b fires for
    /// exactly this template shape — a colour-only leg under the wire default is the plain
    /// {PARENT} case and stays valid). A {PARENT}-only pattern ignores the codes by design, so no
    /// template makes the codes missing.
    /// </summary>
    public static bool NamesCodes(string? pattern) =>
        (string.IsNullOrWhiteSpace(pattern) ? Default : pattern).Contains(CodesToken, StringComparison.Ordinal);
}
