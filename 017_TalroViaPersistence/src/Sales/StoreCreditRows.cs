namespace TalroVia.Persistence.Sales;

using System;
using TalroVia.Core.Editions;

/// <summary>A STORE CREDIT balance split into what may still be REDEEMED and what has EXPIRED, with the soonest expiry.</summary>
[EditionFeature(Feature.StoreCredit)]
internal readonly record struct StoreCreditSplit(long Redeemable, long Expired, long? SoonestExpiryMicros)
{
    /// <summary>The whole balance — the two halves added back together.</summary>
    public long Total => Redeemable + Expired;
}

/// <summary>One store credit issue: its amount, what is left of it, when it expires and when it was issued.</summary>
[EditionFeature(Feature.StoreCredit)]
internal readonly record struct CreditIssue(Guid Uid, long Amount, long Left, long? ExpiresAtMicros, long OccurredAtMicros);
