using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Devices;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One expiry action, with its display name for the Expiry card's segmented control.
/// </summary>
public readonly record struct ExpiryActionChoiceViewModel(ExpiryAction Action, string Name)
{
    /// <summary>The stored value for <see cref="Action"/>, clamping anything undefined to warn-only.</summary>
    public ExpiryAction StoredAction => Enum.IsDefined(Action) ? Action : ExpiryAction.WarnAndAllow;
}

/// <summary>
/// One device type a station can pair, with its display name.
/// </summary>
public sealed record DeviceTypeChoiceViewModel(DeviceType Type, string Name);

/// <summary>
/// One line of product save validation. <see cref="FieldName"/> names the field that failed,
/// so a consumer can tell <i>which</i> field it was if it needs to.
/// </summary>
public sealed record ProductErrorLine(string Text, string FieldName);

/// <summary>
/// One cell of a pricing row's per-group price cells — every group-value the product defines carries its own; a held one
/// also carries the reason it's held at retail.
/// </summary>
/// <param name="Price">The money the view formats for display.</param>
/// <param name="Why">"" when there is no reason to show; otherwise the plain reason — surfaced both on the row's held note
/// and as the cell's tooltip/accessible name.</param>
/// <param name="IsHeld">Whether this group's price falls back to retail.</param>
public sealed record PackGroupCell(string Price, string Why, bool IsHeld)
{
    /// <summary>True when there's a reason to show — on a cell's tooltip, or to count toward the held note.</summary>
    public bool HasWhy => Why.Length > 0;

    /// <summary>
    /// True when the cell itself should show its reason — a held cell's reason is already said once for the whole row by
    /// <see cref="PackPricingRow.HeldNote"/>, so every cell of a held row would otherwise restate the same text.
    /// </summary>
    public bool ShowsWhyInCell => HasWhy && !IsHeld;
}

/// <summary>
/// One shelf row on the packaging screen — the retail unit, or one wholesale edge —
/// split the way the eye reads it: the name of the unit, what it holds, what a whole
/// one sells for, what one piece goes for, what a whole one costs,
/// and what a whole one earns.
/// </summary>
public sealed record PackPricingRow(
    string Name,
    string Holds,
    string Retail,
    string APiece,
    string Cost,
    string Earns,
    string EarnsPercent)
{
    /// <summary>Whether <see cref="EarnsPercent"/> has anything to show.</summary>
    public bool HasEarnsPercent => EarnsPercent.Length > 0;

    /// <summary>One <see cref="PackGroupCell"/> per group-value the product defines, in display order — <see cref="Group1"/>/<see cref="Group2"/>/<see cref="Group3"/> project its first three.</summary>
    public IReadOnlyList<PackGroupCell> Groups { get; init; } = [];

    /// <summary>The first group's cell on this row, or <see langword="null"/> if the product defines no groups.</summary>
    public PackGroupCell? Group1 => Groups.Count > 0 ? Groups[0] : null;

    /// <summary>The second group's cell, or <see langword="null"/> if the product defines fewer than two groups.</summary>
    public PackGroupCell? Group2 => Groups.Count > 1 ? Groups[1] : null;

    /// <summary>The third group's cell, or <see langword="null"/> if the product defines fewer than three groups.</summary>
    public PackGroupCell? Group3 => Groups.Count > 2 ? Groups[2] : null;

    /// <summary>
    /// A single plain line summarizing every held cell's reason, distinct (joined by " · " when more than one), or <see cref="string.Empty"/> if none are held —
    /// one place on the row for every group's held price to say why, rather than restating it in every cell.
    /// A partial-hold row — some groups held, some not — names only the held ones.
    /// </summary>
    public string HeldNote => string.Join(" · ", Groups.Where(cell => cell.IsHeld && cell.HasWhy).Select(cell => cell.Why).Distinct());

    /// <summary>Whether <see cref="HeldNote"/> has anything to show at all.</summary>
    public bool HasHeldNote => HeldNote.Length > 0;
}

/// <summary>One bundle or whole-case row on the packaging screen — its name, how many it holds, and what a sale of it takes off the shelf.</summary>
public sealed record PackSellableRow(string Name, string Count, string Over)
{
    /// <summary>Whether <see cref="Over"/> has anything to show.</summary>
    public bool HasOver => Over.Length > 0;
}

/// <summary>One blocker / warning / advisory pill on the readiness strip.</summary>
public sealed record ProductPillViewModel(string Text, StatusTone Tone);
