using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One row of the sales-by-user page: how many sales a person took, what
/// they were worth, and how their net splits across registers.
/// </summary>
[EditionFeature(Feature.StaffReports)]
public readonly record struct StaffSalesRow(
    Guid UserUid,
    string Name,
    int Sales,
    Money Gross,
    Money Discounts,
    Money Net,
    Money Returns,
    IReadOnlyList<StaffRegisterNet> ByRegister)
{
    /// <summary>
    /// A default struct or a null list leaves ByRegister null; reading through this keeps NetOn and
    /// other callers from null checks, at the cost of treating "no list" as "no registers".
    /// </summary>
    public IReadOnlyList<StaffRegisterNet> Registers => ByRegister ?? Array.Empty<StaffRegisterNet>();

    /// <summary>
    /// Zero when there were no sales, rather than a divide-by-zero
    /// at the point someone happens to ask.
    /// </summary>
    public Money AverageSale => Sales == 0 ? Money.Zero(Net.Currency) : Net.Divide(Sales);

    /// <summary>
    /// This user's net at one register; zero when they never took one there,
    /// which is what an empty cell in the pivot is.
    /// </summary>
    public Money NetOn(Guid registerUid)
    {
        // Linear scan per cell, so a pivot of U users by R registers does U×R×R comparisons; fine
        // for a handful of registers.
        foreach (var part in Registers)
        {
            // The first match wins, so if a register appears twice only its first net is shown,
            // not the sum.
            if (part.RegisterUid == registerUid) return part.Net;
        }
        // Uses the row's own Net currency so the empty cell adds cleanly to others in the same
        // row.
        return Money.Zero(Net.Currency);
    }
}

/// <summary>Net taken at one register by one user.</summary>
[EditionFeature(Feature.StaffReports)]
public readonly record struct StaffRegisterNet(Guid RegisterUid, Money Net);

/// <summary>A register as named on the staff report pages.</summary>
[EditionFeature(Feature.StaffReports)]
public readonly record struct StaffRegister(Guid RegisterUid, string Name);

/// <summary>
/// One row of the discounts-by-user page.
///
/// <para>
/// How generous a person is shows up in <see cref="ShareOfTheirSales"/>,
/// not in <paramref name="Given"/>: the same discount is a large
/// percentage of one person's sales and a small one of another's, so the
/// raw totals alone would rank on volume.
/// </para>
/// </summary>
[EditionFeature(Feature.StaffReports)]
public readonly record struct StaffDiscountRow(
    Guid UserUid,
    string Name,
    Money Given,
    Money GroupDiscount,
    int SalesWithDiscount,
    Money GrossOfTheirSales,
    Money Biggest,
    int Approvals)
{
    /// <summary>
    /// Discount given as a share of the gross of their sales, or no value where
    /// there were no sales to speak of; the distinction <c>null</c> makes
    /// is that "nothing here" and "0%" are different things.
    /// </summary>
    public decimal? ShareOfTheirSales =>
        GrossOfTheirSales.ScaledUnits == 0 ? null : (decimal)Given.ScaledUnits / GrossOfTheirSales.ScaledUnits;
}
