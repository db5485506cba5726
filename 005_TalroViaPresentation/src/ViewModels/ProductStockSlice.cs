/*
 * Describes a product's stock split by one slice kind into display-ready rows, each optionally
 * linked to a batch or serial by identifier.
 */
using System;
using System.Collections.Generic;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed record ProductSliceRow(
    string Key,
    string Second,
    string Quantity,
    string Status,
    StatusTone Tone,
    string Note,
    Guid? BatchUid,
    Guid? SerialUid);

/// <summary>
/// SerialRows defaults to null when omitted, not to an empty list.
/// </summary>
public sealed record ProductStockSlice(
    ProductSliceKind Kind,
    string Arithmetic,
    IReadOnlyList<ProductSliceRow> Rows,
    bool HasExpired,
    IReadOnlyList<ProductSerialRow>? SerialRows = null);
