namespace TalroVia.Application.Reporting;

/// <summary>Which of the report families a runner serves — one runner per family, so "no id in two families" is a construction fact, not a hope.</summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportFamily
{
    /// <summary>
    /// Values are fixed numbers; a family's number may be stored or compared, so none is reused.
    /// </summary>
    Sales = 1,
    Inventory = 2,
    Customer = 3,
    Supplier = 4,
    Financial = 5,
    Employee = 6,

    /// <summary>A filing for another authority, never an accounting statement.</summary>
    Tax = 7,
}
#pragma warning restore CA1040
