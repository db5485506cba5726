using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Every key is expressed in the reader's locale and the business's timezone: a day, a week, a
/// month, a quarter and a year mean the business's calendar, and the hour and the weekday the shop's
/// own clock, never the server's.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public enum SalesGrouping
{
    /// <summary>
    /// Product, category and brand group by what was sold, so their figures count lines.
    /// </summary>
    Product = 1,
    Category = 2,
    Brand = 3,

    /// <summary>A sale's own customer, Unknown when absent.</summary>
    Customer = 4,
    /// <summary>
    /// The signed-in user who took the sale.
    /// </summary>
    Cashier = 5,

    /// <summary>The tender's payment method.</summary>
    PaymentMethod = 6,

    /// <summary>The sale's type.</summary>
    SaleType = 7,

    /// <summary>The shop's own business date.</summary>
    Day = 8,

    /// <summary>The business's Monday–Sunday week.</summary>
    Week = 9,

    /// <summary>Business-date month.</summary>
    Month = 10,

    /// <summary>Business-date quarter.</summary>
    Quarter = 11,

    /// <summary>Business-date year.</summary>
    Year = 12,

    /// <summary>Hour of the day.</summary>
    HourOfDay = 13,

    /// <summary>The shop's own clock, Monday first, at the same timezone as the hour.</summary>
    DayOfWeek = 14,
}
#pragma warning restore CA1040
