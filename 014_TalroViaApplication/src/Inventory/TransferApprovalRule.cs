using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory;

/// <summary>Who and what needs a manager approval before a transfer may be sent.</summary>
[EditionFeature(Feature.Transfers)]
public sealed record TransferApprovalRule(
    Guid Uid,
    Guid SourceLocationUid,
    Guid DestinationLocationUid,
    ApprovalMode Mode,
    Money? MinimumValue)
{
    /// <summary>How specific the rule is — a route rule beats an any-route rule.</summary>
    public int Specificity =>
        (SourceLocationUid == Guid.Empty ? 0 : 2) + (DestinationLocationUid == Guid.Empty ? 0 : 1);

    /// <summary>
    /// Guid.Empty on either end acts as a wildcard, so a rule with both ends empty covers every
    /// route.
    /// </summary>
    public bool Covers(Guid sourceUid, Guid destinationUid)
    {
        return (SourceLocationUid == Guid.Empty || SourceLocationUid == sourceUid)
               && (DestinationLocationUid == Guid.Empty || DestinationLocationUid == destinationUid);
    }
}

/// <summary>Whether a transfer needs a manager, and which rule said so.</summary>
[EditionFeature(Feature.Transfers)]
public readonly record struct TransferApprovalDemand(bool Required, Guid? RuleUid);

/// <summary>The transfer-approval rule set, and how it is chosen when more than one rule
/// covers the same movement.
///
/// <para>Rules accumulate — a branch gets one per movement it cares about, and a global
/// one for "every transfer with a value". When more than one covers the same route, the
/// most specific wins, so a shop that set "balance→warehouse needs approval" away from the
/// default wins on that leg.</para></summary>
[EditionFeature(Feature.Transfers)]
public static class TransferApprovalRules
{
    /// <summary>
    /// Returns the covering rule with the highest specificity, or null when none covers the route.
    /// Specificity weights source 2 and destination 1, so source-only (2) beats destination-only
    /// (1) and both (3) beats either.
    /// </summary>
    public static TransferApprovalRule? For(
        IReadOnlyList<TransferApprovalRule> rules, Guid sourceUid, Guid destinationUid)
    {
        ArgumentNullException.ThrowIfNull(rules);

        TransferApprovalRule? pick = null;
        foreach (var rule in rules)
        {
            if (!rule.Covers(sourceUid, destinationUid))
            {
                continue;
            }

            // Strictly greater keeps the first rule met on a tie, so list order decides between
            // equally specific rules.
            if (pick is null || rule.Specificity > pick.Specificity)
            {
                pick = rule;
            }
        }

        return pick;
    }

    public static TransferApprovalDemand Decide(
        IReadOnlyList<TransferApprovalRule> rules, Guid sourceUid, Guid destinationUid, Money value)
    {
        var rule = For(rules, sourceUid, destinationUid);
        if (rule is null)
        {
            return new TransferApprovalDemand(false, null);
        }

        // Above-threshold demands approval only when a minimum is set and the value exceeds it; a
        // missing minimum never demands, and a value equal to the minimum does not either. Any
        // mode other than the two named always demands approval.
        var demanded = rule.Mode switch
        {
            ApprovalMode.AlwaysAllow => false,
            ApprovalMode.RequireAboveThreshold => rule.MinimumValue is { } minimum && value > minimum,
            _ => true,
        };
        // The rule id is returned even when approval is not required, so callers can see which
        // rule decided.
        return new TransferApprovalDemand(demanded, rule.Uid);
    }
}

/// <summary>Save one transfer-approval rule. <paramref name="Uid"/> empty creates.</summary>
[EditionFeature(Feature.Transfers)]
public readonly record struct SaveTransferApprovalRule(
    Guid Uid,
    Guid SourceLocationUid,
    Guid DestinationLocationUid,
    ApprovalMode Mode,
    Money? MinimumValue);

[EditionFeature(Feature.Transfers)]
public readonly record struct TransferApprovalRuleOutcome(
    TransferApprovalRuleVerdict Verdict,
    Guid RuleUid = default);
