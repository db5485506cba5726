using System;
using System.Collections.Generic;
using FluentIcons.Common;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Settings;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the business-type rail: the kind of shop and its display name.
/// </summary>
public readonly record struct BusinessTypeChoiceViewModel(BusinessType Type, string? Name)
{
    /// <summary><see cref="Name"/>, or an empty string when there is none.</summary>
    public string Label => Name ?? string.Empty;
}

/// <summary>
/// The shop identity settled on during setup, with the wide and narrow
/// monochrome renditions of the logo and the original image.
/// </summary>
public sealed record ShopReading(
    BusinessProfile Profile,
    string?         BranchName,
    string?         BranchCode,
    string          LicensedEmail,
    MonochromeBitmap Wide,
    MonochromeBitmap Narrow,
    Avalonia.Media.Imaging.Bitmap Original);

/// <summary>
/// One shortcut in the editor — <see cref="Name"/> is the slot, <see cref="Place"/> where it sits.
/// </summary>
public sealed record ShortcutEditEntry(
    SalesCommand Command, Func<string> Name, Func<string> Place, ShortcutEditKind Kind,
    TenderShortcut? Method = null, ShortcutChord FixedChord = default);

/// <summary>A titled group of shortcut entries with its icon.</summary>
public sealed record ShortcutEditSection(
    string Id, Func<string> Heading, Symbol Icon, IReadOnlyList<ShortcutEditEntry> Entries);

/// <summary>One cap of a key combination.</summary>
public sealed record ShortcutEditCap(
    string Text, bool IsKey, bool IsNew = false, bool IsBad = false, bool IsOff = false, bool IsDim = false);
