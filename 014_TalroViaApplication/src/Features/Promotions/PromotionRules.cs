using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public static class PromotionRules
{
    public const int MaxNameLength = 80;
    public const int MaxProducts = 5000;
    public const int MaxPageSize = 50;

    public const long MinScaledPercentage = 100L;          // 0.01% of a value.
    public const long MaxScaledPercentage = 1000000L;      // 100.0000%
    public const long MaxScaledAmount = 100000000000L;     // 10,000,000.0000

    /// <summary>The first reason this save cannot proceed as asked, or null
    /// when it can.</summary>
    public static SavePromotionVerdict? Validate(SavePromotionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Stopping needs very little: whose.
        if (request.Intent == PromotionSaveIntent.Stop)
        {
            return request.PromotionUid is null ? SavePromotionVerdict.NotFound : null;
        }

        var name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return SavePromotionVerdict.NameRequired;
        }
        if (name.Length > MaxNameLength)
        {
            return SavePromotionVerdict.NameTooLong;
        }

        var discountOk = request.Kind switch
        {
            PromotionKind.Percentage =>
                request.ScaledPercentage is >= MinScaledPercentage and <= MaxScaledPercentage,
            PromotionKind.Amount =>
                request.AmountPerUnit is { ScaledUnits: > 0 } amount
                && amount.ScaledUnits <= MaxScaledAmount,
            _ => false,
        };
        if (!discountOk)
        {
            return SavePromotionVerdict.DiscountInvalid;
        }

        if (request.EndsOn < request.StartsOn)
        {
            return SavePromotionVerdict.DatesInvalid;
        }

        var products = request.ProductUids?.Distinct().Count() ?? 0;
        if (products > MaxProducts)
        {
            return SavePromotionVerdict.TooManyProducts;
        }

        // An empty Activate is refused. A draft is the place for a deal
        // nobody has scoped yet.
        return request.Intent == PromotionSaveIntent.Activate && products == 0
            ? SavePromotionVerdict.NoProducts
            : null;
    }

    /// <summary>Why the write cannot proceed against what is stored, or null
    /// when it can.</summary>
    public static SavePromotionVerdict? Refuse(PromotionWrite write, Promotion? before, bool hasSales)
    {
        ArgumentNullException.ThrowIfNull(write);

        // A promotion nothing holds any more: NotFound, before any state reason.
        if (write.Uid is not null && before is null)
        {
            return SavePromotionVerdict.NotFound;
        }

        return before is null
            ? write.Intent == PromotionSaveIntent.Stop ? SavePromotionVerdict.NotFound
            : write.Intent == PromotionSaveIntent.Activate && write.EndsOn < write.Today
                ? SavePromotionVerdict.EndedAlready
            : null
            : write.Intent == PromotionSaveIntent.Stop
                // An already stopped promotion needs nothing more. Only a
                // running one can be stopped: a draft or one that has already
                // ended is refused.
                ? before.State == PromotionState.Stopped ? null
                : before.State is PromotionState.Draft || before.EndsOn < write.Today
                    ? SavePromotionVerdict.CannotStop
                : null
            : before.State == PromotionState.Stopped ? SavePromotionVerdict.PromotionStopped
            : write.Intent == PromotionSaveIntent.SaveDraft && before.State != PromotionState.Draft
                ? SavePromotionVerdict.NotADraft
            : write.Intent == PromotionSaveIntent.Activate && write.EndsOn < write.Today
                // Activating a deal whose window is already over is refused.
                ? SavePromotionVerdict.EndedAlready
            // Once an active deal has sales, its kind, size and start are
            // locked: a differing one is a refusal, never a silent rewrite.
            // Extending the end (or editing the description) stays allowed.
            : hasSales
              && before.State == PromotionState.Active
              && (write.Kind != before.Kind
                  || write.ScaledPercentage != before.ScaledPercentage
                  || write.AmountPerUnit != before.AmountPerUnit
                  || write.StartsOn != before.StartsOn)
                  ? SavePromotionVerdict.ValueLocked
            : null;
    }

    /// <summary>The one human line for a promotion, for the audit trail.</summary>
    internal static AuditValue Describe(Promotion promotion, string products)
    {
        var name = promotion.Name.Replace(';', ',').Replace('=', '-');
        var discount = promotion.Kind == PromotionKind.Percentage
            ? $"pct_e4={promotion.ScaledPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : $"amount_e4={promotion.AmountPerUnit?.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var conditions = promotion.DeviceConditions == 0
            ? string.Empty
            : ";conditions="
              + promotion.DeviceConditions.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return AuditValue.FromText(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "name={0};kind={1};{2};days={3}-{4};state={5}{6};products={7}",
            name, (int)promotion.Kind, discount,
            promotion.StartsOn.DayNumber, promotion.EndsOn.DayNumber,
            (int)promotion.State, conditions, products));
    }
}

[EditionFeature(Feature.Promotions)]
public sealed record SavePromotionRequest(
    Guid? PromotionUid,
    PromotionSaveIntent Intent,
    string Name,
    string Description,
    TalroVia.Domain.Sales.PromotionKind Kind,
    long ScaledPercentage,
    TalroVia.Core.Monetary.Money? AmountPerUnit,
    DateOnly StartsOn,
    DateOnly EndsOn,
    IReadOnlyList<Guid> ProductUids,
    int DeviceConditions = 0)
{
    /// <summary>A Stop's request: whose is all that is needed - no name, no
    /// discount, no dates.</summary>
    public static SavePromotionRequest StopOf(Guid promotionUid) =>
        new(promotionUid, PromotionSaveIntent.Stop, string.Empty, string.Empty,
            TalroVia.Domain.Sales.PromotionKind.Percentage, 0, null,
            default, default, []);
}

[EditionFeature(Feature.Promotions)]
public sealed record SavePromotionOutcome(
    SavePromotionVerdict Verdict,
    Guid? PromotionUid,
    IReadOnlyList<PromotionSaveConflict> Conflicts,
    int ConflictTotal)
{
    public const int MaxConflictsNamed = 10;

    internal static SavePromotionOutcome Of(
        SavePromotionVerdict verdict, Guid? uid = null) =>
        new(verdict, uid, [], 0);
}
