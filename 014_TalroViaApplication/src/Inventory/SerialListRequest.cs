namespace TalroVia.Application.Inventory;

using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

/// <summary>
/// The filters and page of a serial listing: the listing filters before it pages, and returns one page
/// rather than all of the matching units.
/// </summary>
/// <remarks>
/// Every filter defaults to "no filter", so a request built by hand with only a state lists every unit in
/// that state. The page defaults to the first one, 50 units long.
/// </remarks>
[EditionFeature(global::TalroVia.Core.Editions.Feature.SerialTracking)]
public sealed record SerialListRequest
{
    /// <summary>The largest page the engine will read in one request, whatever the caller asked for.</summary>
    public const int MaximumPageSize = 200;

    /// <summary>The state the units must be in, or null for any state.</summary>
    public SerialState? State { get; init; }

    /// <summary>The free-text search; empty for none.</summary>
    public string Search { get; init; } = string.Empty;

    /// <summary>The product the units must belong to, or null for any product.</summary>
    public Guid? ProductUid { get; init; }

    /// <summary>The location the units must be at, or null for any location.</summary>
    public Guid? LocationUid { get; init; }

    /// <summary>The products whose names match the search, or null.</summary>
    public IReadOnlyList<Guid>? NameMatches { get; init; }

    /// <summary>
    /// A single condition, or null for any condition.
    /// </summary>
    public DeviceCondition? Condition { get; init; }

    public bool? CarrierLocked { get; init; }

    public bool? PtaApproved { get; init; }

    /// <summary>
    /// A set of conditions, or null for no set filter.
    /// </summary>
    public IReadOnlyList<DeviceCondition>? Conditions { get; init; }

    /// <summary>
    /// The carrier-lock answers accepted, or null for any answer.
    /// </summary>
    public IReadOnlyList<bool>? CarrierLockedAnswers { get; init; }

    public IReadOnlyList<bool>? PtaApprovedAnswers { get; init; }

    /// <summary>
    /// Off by default, so the matching units are not pooled unless the caller asks.
    /// </summary>
    public bool IncludeMatchingUnits { get; init; }

    public bool IncompleteOnly { get; init; }

    /// <summary>The most units an inclusive search will pool before the scans are looked at at all.</summary>
    public const int MaximumMatchingUnits = 5000;

    /// <summary>The zero-based page to read.</summary>
    public int PageIndex { get; init; }

    /// <summary>The number of units on a page.</summary>
    public int PageSize { get; init; } = 50;

    /// <summary>
    /// Off by default, so the listing keeps its usual order unless the caller asks for oldest
    /// first.
    /// </summary>
    public bool OldestFirst { get; init; }
}
