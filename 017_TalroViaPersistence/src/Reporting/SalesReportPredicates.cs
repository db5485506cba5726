namespace TalroVia.Persistence.Reporting;

using global::TalroVia.Application.Reporting;
using global::TalroVia.Core.Editions;
using global::TalroVia.Domain.Payments;
using SQLitePCL;

/// <summary>Finalised + billed-time predicates shared by the reporting queries, so sales / lines / margin / the backfill total agree to the unit. Every bind is positional and appended in lockstep with its predicate, so a predicate can never read an unbound value.</summary>
[EditionFeature(Feature.ExtendedReporting)]
static class SalesReportPredicates
{
    /// <summary>The one valid <c>sale.status</c> for reporting: a sale is sellable exactly when it is Finalised — Draft, Parked, Cancelled and Deleted are never sellable. Status is on the row, not derived from events; this names the only sellable state.</summary>
    internal const int Finalised = 0;

    /// <summary>The WHERE clause with one numbered bind per predicate — never one bare placeholder shared across several positions (a bare <c>?</c> reuses the statement's current index and would overwrite every earlier occurrence with the last value).</summary>
    internal static string Compose(string select, List<string> predicates, string tail)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        // With no predicates there is no WHERE keyword at all, so the tail must not start with
        // AND.
        if (predicates.Count == 0)
            return FormattableString.Invariant($"{select} {tail}");
        var numbered = new string[predicates.Count];
        for (var index = 0; index < predicates.Count; index++)
        {
            var predicate = predicates[index];
            var marked = FormattableString.Invariant($"?{index + 1}");
            // Each predicate's trailing bind goes at its very end, or inside its final ")" when it
            // ends in one. That is why every subquery predicate ends with "= )", e.g. the third
            // predicate "EXISTS (... l.product_uid = )" becomes "EXISTS (... l.product_uid = ?3)".
            // A predicate must therefore hold exactly one placeholder, as its last operand.
            numbered[index] = predicate.EndsWith(')') ? predicate[..^1] + marked + ")" : predicate + marked;
        }
        return FormattableString.Invariant($"{select} WHERE {string.Join(" AND ", numbered)} {tail}");
    }

    /// <summary>One bind per predicate, in order — the lockstep the numbered placeholders rely on.</summary>
    internal static void Bind(sqlite3_stmt statement, List<Action<sqlite3_stmt, int>> binds)
    {
        ArgumentNullException.ThrowIfNull(binds);
        // Bind numbers are 1-based and follow list order, so binds[0] fills ?1. The binds list
        // must be the same length and order as the predicates list passed to Compose, or values
        // land on the wrong placeholder.
        for (var index = 0; index < binds.Count; index++)
            binds[index](statement, index + 1);
    }

    /// <summary>Bill time is the persisted inclusive business-day interval: facts are projected with the shop clock and timezone effective at their occurrence and frozen, so filtering is a persisted interval comparison rather than converting instants at query time.</summary>
    internal static void Days(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, string table, ReportRange range)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        ArgumentNullException.ThrowIfNull(binds);
        // Both ends are inclusive, so From and To on the same day select that single day. If From
        // is after To, the range matches nothing.
        predicates.Add(FormattableString.Invariant($"{table}.business_day >= "));
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, range.From.DayNumber));
        predicates.Add(FormattableString.Invariant($"{table}.business_day <= "));
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, range.To.DayNumber));
        // Only a return table under either of these two exact names gets the standing filter; any
        // other alias skips it.
        if (table is "return_document" or "rd")
        {
            // A reopened document is standing again and moves net retail; its void row and DocumentVoided remain the audit.
            var live = TalroVia.Persistence.Sales.ReturnStanding.Live(table + ".uid");
            // The live expression is inserted as is and carries no placeholder of its own. The
            // trailing "1 = " gives Compose its one bind slot, keeping predicate and bind counts
            // equal.
            predicates.Add(live + " AND 1 = ");
            binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 1));
        }
    }

    /// <summary>The finalised, billed-day scope every reporting query starts from — one bind, one outcome.</summary>
    internal static void FinalisedDays(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, ReportRange range)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        ArgumentNullException.ThrowIfNull(binds);
        predicates.Add("sale.status = ");
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, Finalised));
        // The constant 1 is bound rather than written inline, so this predicate keeps the
        // one-placeholder-at-the-end shape Compose needs.
        predicates.Add("NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = sale.uid AND 1 = )");
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 1));
        // Status and void checks come before the day range. The range binds therefore follow at
        // positions 3 and 4.
        Days(predicates, binds, "sale", range);
    }

    /// <summary>The reports' dimension filters: location, register, cashier, customer, and — when the query is line-grained — product / category / brand. A level-scoped query (per-customer report) passes <paramref name="lineGrain"/> = false and gets the whole-sale predicate instead, so a product filter never collapses a customer's sales to one product. Payment method and sale type always filter the whole sale.</summary>
    internal static void SaleDimensions(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, ReportFilter filter, bool lineGrain)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        ArgumentNullException.ThrowIfNull(binds);
        if (filter.LocationUid is { } location) { predicates.Add("sale.location_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, location)); }
        if (filter.RegisterUid is { } register) { predicates.Add("sale.register_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, register)); }
        if (filter.CashierUid is { } cashier) { predicates.Add("sale.user_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, cashier)); }
        if (filter.CustomerUid is { } customer) { predicates.Add("sale.customer_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, customer)); }
        // With lineGrain true the query must already join sale_line, because this names sale_line
        // directly. With lineGrain false the EXISTS keeps each sale as one row.
        if (filter.ProductUid is { } product) { predicates.Add(lineGrain ? "sale_line.product_uid = " : "EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = sale.uid AND l.product_uid = )"); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, product)); }
        if (filter.CategoryUid is { } category) { predicates.Add(lineGrain ? "sale_line.category_uid = " : "EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = sale.uid AND l.category_uid = )"); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, category)); }
        if (filter.BrandUid is { } brand) { predicates.Add(lineGrain ? "sale_line.brand_uid = " : "EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = sale.uid AND l.brand_uid = )"); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, brand)); }
        // A payment-method filter keeps the sales TAKEN IN that method (any of its payments).
        if (filter.PaymentMethodUid is { } method) { predicates.Add("EXISTS (SELECT 1 FROM payment pm WHERE pm.sale_uid = sale.uid AND pm.method_uid = )"); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, method)); }
        // ApplySaleType appends its own predicate and bind pair, so the lockstep holds through the
        // call.
        if (filter.SaleType is { } saleType) ApplySaleType(predicates, binds, saleType);
    }

    /// <summary>A Retail / Credit sale is classified by its payments' <see cref="PaymentMethodClass"/>: a Credit sale took at least one credit-class (3) payment, a Retail sale took none. Any other sale type matches no sale.</summary>
    internal static void ApplySaleType(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, SaleTypeFilter saleType)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        ArgumentNullException.ThrowIfNull(binds);
        switch (saleType)
        {
            case SaleTypeFilter.Retail:
                predicates.Add("NOT EXISTS (SELECT 1 FROM payment pc WHERE pc.sale_uid = sale.uid AND pc.method_class = )");
                // Both cases compare against the same method_class value, 3. Retail is its negation,
                // so a sale with no payments at all counts as Retail.
                binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 3));
                break;
            case SaleTypeFilter.Credit:
                predicates.Add("EXISTS (SELECT 1 FROM payment pc WHERE pc.sale_uid = sale.uid AND pc.method_class = )");
                binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 3));
                break;
            default:
                // The bound 0 makes "1 = 0", so an unrecognised sale type yields an empty result
                // rather than an unfiltered one.
                predicates.Add("1 = ");
                binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 0));
                break;
        }
    }

    /// <summary>True when the filter reads only on the shared dimensions (location, register, cashier, customer) — the scope under which the returns totals reconcile to the screen/export columns and may also carry the line-grained product dimension. Any other filter (category, brand, payment method, Cash/Card class) has no return-side definition, so the returns roll-up is omitted rather than computed on a subset.</summary>
    internal static bool ReturnsAttributable(ReportFilter filter) =>
        filter.CategoryUid is null && filter.BrandUid is null && filter.PaymentMethodUid is null && filter.SaleType is null;

    /// <summary>The applicable filter subset for a return-side query, over return_document columns. Line-grained queries can add product predicates against return_line while still counting return documents once.</summary>
    internal static void ReturnDimensions(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, ReportFilter filter, bool lineGrain)
    {
        ArgumentNullException.ThrowIfNull(predicates);
        ArgumentNullException.ThrowIfNull(binds);
        // Only location, register, cashier, customer and product have return-side columns. Check
        // ReturnsAttributable before relying on this as the full filter.
        if (filter.LocationUid is { } location) { predicates.Add("return_document.location_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, location)); }
        if (filter.RegisterUid is { } register) { predicates.Add("return_document.register_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, register)); }
        if (filter.CashierUid is { } cashier) { predicates.Add("return_document.user_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, cashier)); }
        if (filter.CustomerUid is { } customer) { predicates.Add("return_document.customer_uid = "); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, customer)); }
        // With lineGrain true the query must already join return_line, because this names
        // return_line directly.
        if (filter.ProductUid is { } product) { predicates.Add(lineGrain ? "return_line.product_uid = " : "EXISTS (SELECT 1 FROM return_line rl WHERE rl.return_uid = return_document.uid AND rl.product_uid = )"); binds.Add((statement, index) => TalroVia.Persistence.Stores.SecurityRowStamp.BindUid(statement, index, product)); }
    }
}
