/*
 * Names the catalogue keys the distribution page reads, and bundles the services its view model
 * calls. Each key is a static readonly ResourceKey made once from a path under
 * products.distribute. The view model passes the keys to the localiser, some with a word
 * dictionary that fills placeholders. The services record carries the breakdown read used by every
 * reload, the distribution write used by a save, the write-off run for stock still off any
 * variant, the source of the acting user, and the notifier used for success notices.
 */
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// Distribution page strings, named once so the catalogue check sees them and
/// so the page's code reads in their words.
/// </summary>
[EditionFeature(Feature.Variants)]
public static class DistributeStockStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("products.distribute.title");
    public static readonly ResourceKey Subtitle = ResourceKey.For("products.distribute.subtitle");
    /// <summary>
    /// The view model fills this with a quantity word for the amount still off any variant after
    /// typing; when that amount is zero or below it shows NothingLeft instead.
    /// </summary>
    public static readonly ResourceKey Left = ResourceKey.For("products.distribute.left");
    public static readonly ResourceKey NothingLeft = ResourceKey.For("products.distribute.nothing_left");
    /// <summary>
    /// Heading for a place's plain stock, filled with place and held words; LotHeading and
    /// LotDatedHeading head each lot with stock, and the dated one also gets a formatted expiry
    /// date word.
    /// </summary>
    public static readonly ResourceKey PlaceHeading = ResourceKey.For("products.distribute.place");
    public static readonly ResourceKey LotHeading = ResourceKey.For("products.distribute.lot");
    public static readonly ResourceKey LotDatedHeading = ResourceKey.For("products.distribute.lot_dated");
    public static readonly ResourceKey UnitsHeading = ResourceKey.For("products.distribute.units");
    /// <summary>
    /// Shown as a source heading's hint when the cells under it add up to more than it holds, with
    /// the held amount as the held word.
    /// </summary>
    public static readonly ResourceKey Over = ResourceKey.For("products.distribute.over");
    /// <summary>
    /// Text of the first variant choice on each unit line; that choice carries an empty uid, which
    /// means the unit stays where it is.
    /// </summary>
    public static readonly ResourceKey LeaveUnit = ResourceKey.For("products.distribute.leave_unit");
    public static readonly ResourceKey UnitCannotMove = ResourceKey.For("products.distribute.unit_cannot_move");
    public static readonly ResourceKey ReasonLabel = ResourceKey.For("products.distribute.reason");
    public static readonly ResourceKey ReasonPlaceholder = ResourceKey.For("products.distribute.reason_placeholder");
    public static readonly ResourceKey AdjustHint = ResourceKey.For("products.distribute.adjust_hint");
    public static readonly ResourceKey AdjustRestOut = ResourceKey.For("products.distribute.adjust_rest_out");
    public static readonly ResourceKey Save = ResourceKey.For("products.distribute.save");
    public static readonly ResourceKey Close = ResourceKey.For("products.distribute.close");
    public static readonly ResourceKey NotSoldNote = ResourceKey.For("products.distribute.not_sold_note");
    public static readonly ResourceKey Reading = ResourceKey.For("products.distribute.reading");
    public static readonly ResourceKey Saved = ResourceKey.For("products.distribute.saved");
    public static readonly ResourceKey AdjustedOut = ResourceKey.For("products.distribute.adjusted_out");

    // -- refusals -----------------------------------------------------------
    public static readonly ResourceKey NothingTyped = ResourceKey.For("products.distribute.nothing_typed");
    /// <summary>
    /// TooMuch through StockMoved are picked by the verdict of a write that moved nothing, and each
    /// is given a held word, which is empty when the write reports no available amount.
    /// </summary>
    public static readonly ResourceKey TooMuch = ResourceKey.For("products.distribute.too_much");
    public static readonly ResourceKey UnitCannotHold = ResourceKey.For("products.distribute.unit_cannot_hold");
    public static readonly ResourceKey VariantGone = ResourceKey.For("products.distribute.variant_gone");
    public static readonly ResourceKey LotProblem = ResourceKey.For("products.distribute.lot_problem");
    public static readonly ResourceKey UnitProblem = ResourceKey.For("products.distribute.unit_problem");
    public static readonly ResourceKey UnitCostUnknown = ResourceKey.For("products.distribute.unit_cost_unknown");
    public static readonly ResourceKey NoSeries = ResourceKey.For("products.distribute.no_series");
    public static readonly ResourceKey StockMoved = ResourceKey.For("products.distribute.stock_moved");
    /// <summary>
    /// The fallback for any guard or write verdict the page has no sentence of its own for.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("products.distribute.refused");

    // -- adjusting the rest out ---------------------------------------------
    public static readonly ResourceKey AdjustNotPermitted = ResourceKey.For("products.distribute.adjust_not_permitted");
    public static readonly ResourceKey ApprovalCancelled = ResourceKey.For("products.distribute.approval_cancelled");
    public static readonly ResourceKey ApprovalRefused = ResourceKey.For("products.distribute.approval_refused");
    public static readonly ResourceKey AdjustRefused = ResourceKey.For("products.distribute.adjust_refused");
    public static readonly ResourceKey NeedReason = ResourceKey.For("products.distribute.need_reason");
    /// <summary>
    /// Filled with a quantity word by the banner lookup, which returns it only to users with
    /// product edit permission when some stock is on no variant.
    /// </summary>
    public static readonly ResourceKey Banner = ResourceKey.For("products.distribute.banner");
    /// <summary>
    /// Shown when a distribution write comes back from the guard needing approval.
    /// </summary>
    public static readonly ResourceKey NeedsAdjust = ResourceKey.For("products.distribute.needs_adjust");
    public static readonly ResourceKey BannerAction = ResourceKey.For("products.distribute.banner_action");
}

/// <summary>
/// What the page needs: the reads and writes for the distribution, the
/// operation that adjusts the rest out, the actor source and the notifier.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record DistributeStockServices(
    ViewParentStockOperation Read,
    DistributeVariantStockOperation Write,
    AdjustMainStockOut AdjustOut,
    IActorSource Actors,
    INotifier Notifier);
