using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network
{
    /// <summary>Whether the firewall policy may be changed.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum FirewallPolicyModifyState
    {
        /// <summary>
        /// Only Allowed lets the rules be changed here.
        /// </summary>
        Allowed = 1,
        GroupPolicyOverride = 2,
        InboundBlocked = 3,
        Unknown = 4,
    }

    /// <summary>The firewall profiles.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    [Flags]
    public enum FirewallProfiles
    {
        /// <summary>
        /// Flags: profiles combine, for example Domain | Private is 3.
        /// </summary>
        None = 0,
        Domain = 1,
        Private = 2,
        Public = 4,
    }

    /// <summary>Whether the firewall lets the branch traffic through.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum FirewallReachabilityVerdict
    {
        /// <summary>
        /// Only Reachable lets branch traffic through.
        /// </summary>
        Reachable = 1,
        BlockedByRule = 2,
        RulesMissing = 3,
        PolicyControlled = 4,
        Unknown = 5,
    }

    /// <summary>How repairing the firewall rules went.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum FirewallRepairVerdict
    {
        /// <summary>
        /// Repaired and AlreadyCorrect both leave the rules in place.
        /// </summary>
        Repaired = 1,
        AlreadyCorrect = 2,
        RefusedByPolicy = 3,
        Declined = 4,
        Failed = 5,
        NotAllowed = 6,
        /// <summary>
        /// A per-user installation cannot have its firewall rules repaired.
        /// </summary>
        PerUserInstallation = 7,
        Unknown = 8,
    }
}
