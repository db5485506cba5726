using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the Expenses list: the number, the category, the period the record is for, the moment it was issued and the amount.
/// </summary>
/// <param name="Number">The expense's number.</param>
/// <param name="Name">The category's name.</param>
/// <param name="Period">The period the record is for.</param>
/// <param name="When">The issue moment's display form.</param>
/// <param name="Amount">The formatted amount.</param>
/// <param name="PayslipUid">The payslip's key, or Empty.</param>
/// <param name="NumberOpens">True where the row's number opens the record.</param>
[EditionFeature(Feature.Expenses)]
public sealed record ExpensePayslipRowViewModel(
    string Number,
    string Name,
    string Period,
    string When,
    string Amount,
    System.Guid PayslipUid = default,
    bool NumberOpens = false)
{
    /// <summary>The inverse of <see cref="NumberOpens"/>, so the view needs no converter.</summary>
    public bool NumberIsPlain => !NumberOpens;
}

/// <summary>The Expenses list's ask of the wages layer: which category is Wages, reading the payslips of a period, and opening Pay salaries.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpenseWages(
    System.Func<System.Guid, bool> IsSalariesCategory,
    System.Func<System.DateOnly, System.DateOnly, System.Threading.CancellationToken, System.Threading.Tasks.Task<ExpensePayslips>> ReadPayslips,
    System.Action OpenPay,
    System.Func<bool> CanOpenPay)
{
    /// <summary>Where the Payslip column's link leads.</summary>
    public PayslipRoute PayslipRoute { get; init; }
}
