namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

/// <summary>A quoted cost - the amount, the root factor it applies to, and the pack it was quoted for, if any.</summary>
public sealed record QuotedCost(Money Amount, long RootFactor, Guid? PackUid);
