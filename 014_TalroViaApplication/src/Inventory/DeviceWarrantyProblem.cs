using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Why a cover on a unit cannot be worked out, when it cannot. Deliberately
/// the name of a cause rather than a completed verdict: the three outcomes a
/// cover section can be worked out as are individual-unit facts the movement
/// table already holds, and the activity below owns the one decision that
/// turns into a movement. None is the case where there is nothing
/// to say, so a caller can test validity and cause in one expression.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceWarrantyProblem
{
    /// <summary>
    /// Zero means there is no problem, so a single test covers both validity and cause.
    /// </summary>
    None = 0,

    /// <summary>No cover was ever started on this unit — not this one, not any still running.</summary>
    NotUsed,

    /// <summary>The unit is not one with a tracked cover of its own (a flat-cover model, where the product form's own promise is conclusive by itself).</summary>
    NotANewDeviceCover,

    /// <summary>
    /// The cover has already been worked out or claimed.
    /// </summary>
    AlreadyEnded,

    /// <summary>The length is outside the range the product form's own data model allows, for the length the cover actually started with.</summary>
    BeyondLength,

    /// <summary>The start date is after today. Data-model-defined for the same reason <c>BeyondLength</c> is: a cover that has not started has no expiry yet, and every other cause this column names blocks a work decision on that basis.</summary>
    StartInFuture
}
