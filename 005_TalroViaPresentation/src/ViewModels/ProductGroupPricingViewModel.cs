/*
 * Pairs a raw per-group price result with the string form shown in a grid row.
 */
using System;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Price and Percentage are nullable, so a line may carry only a reason.
/// </summary>
public sealed record ProductGroupPriceLine(
    Guid GroupUid,
    string GroupName,
    Money? Price,
    ProductGroupPriceReason Reason,
    decimal? Percentage);

public sealed record ProductGroupPriceRowViewModel(
    string Group,
    string Price,
    string Why,
    bool IsHeld);
