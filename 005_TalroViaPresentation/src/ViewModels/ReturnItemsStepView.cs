namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;
using TalroVia.Application.Sales;
using System;

/// <summary>
/// One sale line the cashier can pick to return; quantity and amount arrive as preformatted text,
/// and CanDecrease and CanIncrease say whether the quantity may move.
/// </summary>
public sealed record ReturnLineChoiceViewModel(Guid Uid, string Name, string Detail, bool IsChecked, bool IsFocused, bool IsAvailable, string QuantityText, string AmountText, bool CanDecrease, bool CanIncrease, string ReasonText, object? Device = null)
{
    /// <summary>
    /// An empty ReasonText counts as no reason chosen yet; a null value would throw here.
    /// </summary>
    public bool HasReason => ReasonText.Length > 0;
}

/// <summary>
/// One return reason row with its name, detail and Fluent icon.
/// </summary>
public sealed record ReturnReasonOptionViewModel(string Name, string Detail, Symbol Icon)
{
    /// <summary>Reads as the row shows: the name, then the detail.</summary>
    public string AccessibleName => Name + ", " + Detail;
}

/// <summary>
/// A line already on the return being composed — the name, a badge, the quantity,
/// unit, unit price and amount.
/// </summary>
public sealed record ReturningLineViewModel(string Name, string Badge, string QuantityText, string UnitText, string UnitPriceText, string AmountText);
