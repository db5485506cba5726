using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One sale's record-detail row.</summary>
/// <remarks>
/// <para>
/// Receipt, Date, Customer, Payment, ServedBy, Items and Total are the row's columns.
/// </para>
/// <para>
/// Settlement rides alongside the columns; <see cref="StatusText"/> is the status word for
/// <see cref="SaleSettlement"/>, shown in <see cref="StatusTone"/>.
/// </para>
/// </remarks>
public sealed record SaleRowViewModel(
    System.Guid Uid,
    string Receipt,
    string Date,
    string Customer,
    string Payment,
    string ServedBy,
    long Items,
    string ItemsText,
    string TotalText,
    SaleSettlement Settlement,
    string StatusText,
    StatusTone StatusTone);
