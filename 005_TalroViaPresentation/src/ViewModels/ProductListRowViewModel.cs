/*
 * Holds one immutable row of a product list, pairing display text with the decimal and date values
 * used for sorting, and derives flags that tell product rows apart from link and group lines.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;
using TalroVia.Application.Catalog;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The first nineteen values are required; the rest default to empty text, null, false or None.
/// </summary>
public sealed record ProductListRowViewModel(
    Guid ProductUid,
    string Name,
    string Detail,
    Thickness Indent,
    Bitmap? Picture,
    string TileBrushKey,
    TrackingKind Tracking,
    string TrackingText,
    string Category,
    bool HasCategory,
    string Unit,
    string Price,
    string OnHand,
    bool IsShort,
    bool IsNegative,
    string Status,
    StatusTone StatusTone,
    decimal PriceSort,
    decimal OnHandSort,
    string OnHandPacks = "",
    string Created = "",
    DateTimeOffset CreatedSort = default,
    ProductRowMark? Mark = null,
    BrarivanTableRowGroup RowGroup = BrarivanTableRowGroup.None,
    ProductListFamily Family = ProductListFamily.None,
    bool IsShowAllLink = false,
    string ExpanderName = "",
    IReadOnlyList<TextSegment>? NameSegments = null,
    IReadOnlyList<TextSegment>? DetailSegments = null,
    string LeadLabel = "",
    bool IsGroupLine = false,
    string LastActivity = "") : IBrarivanTableRowGroup
{
    /// <summary>
    /// The default empty OnHandPacks makes this false.
    /// </summary>
    public bool HasOnHandPacks => OnHandPacks.Length > 0;
    public bool HasExpander => Family != ProductListFamily.None;
    public bool IsExpanded => Family == ProductListFamily.Expanded;
    /// <summary>
    /// A row is a product row only when both IsShowAllLink and IsGroupLine are false, so IsLine is
    /// always its negation.
    /// </summary>
    public bool IsProductRow => !IsShowAllLink && !IsGroupLine;
    public bool IsLine => IsShowAllLink || IsGroupLine;
}
