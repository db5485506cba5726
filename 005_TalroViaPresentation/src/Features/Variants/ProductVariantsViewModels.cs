using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// Plain, sealed display shapes for the product variant engine. Each
/// carries display-ready text.
/// </summary>
[EditionFeature(Feature.Variations)]
public sealed record AttributeRowViewModel(
    Guid Uid,
    string Name,
    string Line,
    bool IsArchived)
{
    /// <summary>
    /// The automation name for the attribute row, so an assistive
    /// technology reads the attribute and its line together rather than
    /// the bare name.
    /// </summary>
    public string AccessibleName => $"{Name}, {Line}";
}

/// <summary>
/// A starter offer, with the accessible name a screen reader announces on
/// focusing the row.
/// </summary>
[EditionFeature(Feature.Variations)]
public sealed record StarterViewModel(
    string Name,
    string Code,
    string AccessibleName);

/// <summary>
/// One value of one attribute, with its used, archived and change state.
/// </summary>
[EditionFeature(Feature.Variations)]
public sealed record ValueRowViewModel(
    Guid Uid,
    string Name,
    string Code,
    string LabelCode,
    string Used,
    bool IsUsed,
    bool IsArchived,
    bool CanChange,
    string ArchivedText,
    string ActionText,
    string EditText,
    // Whether the value's edit and archive affordances are enabled.
    bool CanEdit,
    bool CanArchive);

/// <summary>
/// A unit the running branch can use: its measurement class, its
/// quantities, its use, and whose it is.
/// </summary>
[EditionFeature(Feature.Variations)]
public sealed record UnitRowViewModel(
    Guid Uid,
    string Name,
    string Abbreviation,
    // The measurement class and its display tone.
    string ClassText,
    TalroVia.Presentation.Views.StatusTone ClassTone,
    string Quantities,
    string Used,
    bool IsYours,
    bool IsArchived,
    string YoursText,
    string ArchivedText);
