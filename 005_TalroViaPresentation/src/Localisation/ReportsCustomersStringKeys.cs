namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Customers' own keys, held apart from <see cref="PrintingStringKeys"/> for one reason: its
/// uniqueness guard compares every wording that shares a file, and a key the catalogue never
/// sends cannot collide with one it did - the file boundary is how a key that is never printed
/// is kept out of the printed catalogue's way.
/// </summary>
public static class ReportsCustomersStringKeys
{
    /// <summary>The tab's stripe word.</summary>
    public static readonly ResourceKey StatementTab = ResourceKey.For("reports.customers.tab.statement");

    /// <summary>The statement pane's heading.</summary>
    public static readonly ResourceKey StatementHeading = ResourceKey.For("reports.customers.tab.statement.heading");

    /// <summary>Shown until a customer is chosen.</summary>
    public static readonly ResourceKey StatementHint = ResourceKey.For("reports.customers.tab.statement.hint");

    /// <summary>
    /// The customer picker's caption and its empty text.
    /// </summary>
    public static readonly ResourceKey StatementField = ResourceKey.For("reports.customers.tab.statement.field");
    public static readonly ResourceKey StatementPlaceholder = ResourceKey.For("reports.customers.tab.statement.placeholder");

    /// <summary>Takes the statement off the desk, Reports' own vocabulary for the verb.</summary>
    public static readonly ResourceKey StatementClear = ResourceKey.For("reports.customers.tab.statement.clear");
}
