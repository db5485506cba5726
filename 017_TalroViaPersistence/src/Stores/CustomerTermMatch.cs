using TalroVia.Core.Search;
using TalroVia.Domain.Customers;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The shared customer search-term rule. A blank term matches
/// everyone; any other term matches on the canonical <c>search_terms</c> line, an exact
/// CNIC or NTN when the term carries one, or a phone — by its canonical form or by the
/// typed text.
/// </summary>
internal static class CustomerTermMatch
{
    /// <summary>The match predicate over <c>customer</c> plus its <c>customer_phone</c> rows.</summary>
    internal const string Predicate = "(\n"
        + "    ?2 = ''\n"
        + " OR instr(search_terms, ?2) > 0\n"
        + " OR (?3 <> '' AND cnic = ?3)\n"
        + " OR (?4 <> '' AND ntn = ?4)\n"
        + " OR EXISTS (\n"
        + "      SELECT 1 FROM customer_phone p\n"
        + "      WHERE p.customer_uid = customer.uid\n"
        + "        AND ((?5 <> '' AND p.canonical = ?5) OR instr(p.typed, ?6) > 0))\n"
        + ")";

    /// <summary>
    /// Binds the term for <see cref="Predicate"/> at parameters 2–6: the normalised
    /// term, its national-id search form, its NTN form, its
    /// canonical phone form, and the trimmed term as typed.
    /// </summary>
    internal static void Bind(sqlite3_stmt statement, string term)
    {
        // A null term is treated as empty, which the predicate lets match every customer.
        var trimmed = (term ?? string.Empty).Trim();
        raw.sqlite3_bind_text(statement, 2, SearchNormaliser.Normalise(trimmed));
        // Each normalised form that comes out empty turns off its own clause, because the
        // predicate checks for an empty string before comparing.
        raw.sqlite3_bind_text(statement, 3, CustomerIdentifiers.NormaliseNationalIdForSearch(trimmed));
        raw.sqlite3_bind_text(statement, 4, CustomerIdentifiers.NormaliseNtn(trimmed));
        raw.sqlite3_bind_text(statement, 5, CustomerIdentifiers.NormalisePhone(trimmed));
        // The raw trimmed text matches a typed phone by substring, so partial digits as entered
        // still find the customer.
        raw.sqlite3_bind_text(statement, 6, trimmed);
    }
}
