/*
 * Holds the shipped expiry override reasons as one pipe-separated string and splits any configured
 * string of that form into a list.
 */
namespace TalroVia.Domain.Inventory;

public static class ExpiryOverrideReasons
{
    public const string Shipped =
        "Customer was told and accepted it|Sold at a markdown" +
        "|Shop or staff use|Supplier will credit it|Other";

    public static IReadOnlyList<string> Parse(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return Array.Empty<string>();
        // Blank segments are dropped and entries trimmed, so "a|| b " gives two reasons.
        return [.. configured
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }
}
