using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

/// <summary>One product that could not join because it already has an active promotion.
/// <see cref="Other"/> names that promotion and carries the rule that fired — a product holds at
/// most one at a time — so a caller can tell which campaign to turn off.</summary>
[EditionFeature(Feature.MultiPriceLists)]
public sealed record PromotionSaveConflict(Guid ProductUid, string ProductName, PromotionConflict Other);

/// <summary>The date span a promotion covers, plus the one stored record to look past — the promotion
/// being rewritten must not collide with itself.</summary>
[EditionFeature(Feature.MultiPriceLists)]
public sealed record PromotionWindow(DateOnly StartsOn, DateOnly EndsOn, Guid? ExcludePromotionUid, int DeviceConditions = 0);

/// <summary>Everything a promotion save needs: what is being saved, who is doing it, and the date it
/// is judged against.</summary>
/// <remarks><see cref="Today"/> is a parameter and not <see cref="DateOnly.FromDateTime"/> because the
/// caller's clock is the only honest source of "today".</remarks>
[EditionFeature(Feature.MultiPriceLists)]
public sealed record PromotionWrite(
    Guid? Uid, PromotionSaveIntent Intent, string Name, string Description,
    PromotionKind Kind, long ScaledPercentage, Money? AmountPerUnit,
    DateOnly StartsOn, DateOnly EndsOn,
    IReadOnlyList<Guid> ProductUids,
    Guid ActorUid, DateOnly Today, int DeviceConditions = 0);

/// <summary>What saving a promotion did.</summary>
[EditionFeature(Feature.MultiPriceLists)]
public sealed record PromotionSaveResult(
    SavePromotionVerdict Verdict, Guid Uid,
    Promotion? Before, int BeforeProducts,
    Promotion? After, int AfterProducts, int Added, int Removed,
    IReadOnlyList<PromotionSaveConflict> Conflicts);
