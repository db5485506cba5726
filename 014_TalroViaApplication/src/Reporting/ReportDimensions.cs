using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The user-chosen widths a report accepts on its own request — declared once so the catalogue page,
/// the Excel page and the open command all ask the same questions of the same report. A report
/// that accepts none of these is a fixed-shape report, and the shell applies none it does not list.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
[Flags]
public enum ReportDimensions
{
    /// <summary>
    /// A report with None is fixed in shape; each flag is one bit, so widths combine with bitwise
    /// OR.
    /// </summary>
    None = 0,
    /// <summary>
    /// Values are single bits; a new dimension takes the next unused bit, and a used bit is never
    /// moved.
    /// </summary>
    Branch = 1 << 0,
    Location = 1 << 1,
    Register = 1 << 2,
    Cashier = 1 << 3,
    Customer = 1 << 4,
    Product = 1 << 5,
    Category = 1 << 6,
    CustomerGroup = 1 << 7,
    Supplier = 1 << 8,
    Brand = 1 << 9,
    PaymentMethod = 1 << 10,
    SaleType = 1 << 11,
    Tag = 1 << 12,
}
#pragma warning restore CA1040
