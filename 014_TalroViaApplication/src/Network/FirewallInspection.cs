using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// A port-shaped firewall fact, kept free of any firewall COM type so no
/// application caller needs one.
/// </summary>
/// <param name="Name">The rule's display name.</param>
/// <param name="ApplicationName">
/// The bound program's path, or <see langword="null"/> when the rule is not
/// program-bound.
/// </param>
/// <param name="Direction">The rule's direction.</param>
/// <param name="Action">The rule's action.</param>
/// <param name="Protocol">The IP protocol number — 6 for TCP, 17 for UDP.</param>
/// <param name="LocalPorts">
/// The listening port expression, <see langword="null"/> when the rule does
/// not bound ports.
/// </param>
/// <param name="RemoteAddresses">
/// The remote address expression, or <see langword="null"/> when absent.
/// </param>
/// <param name="Profiles">The profile bitmask the rule is scoped to.</param>
/// <param name="Enabled">Whether the rule is enabled.</param>
[EditionFeature(Feature.BranchNetworking)]
public sealed record FirewallRuleFacts(
    string Name,
    string? ApplicationName,
    FirewallRuleDirection Direction,
    FirewallRuleAction Action,
    int Protocol,
    string? LocalPorts,
    string? RemoteAddresses,
    FirewallProfiles Profiles,
    bool Enabled);

/// <summary>
/// The outcome of one firewall read: whether the policy can be modified,
/// and the rules that were read.
/// </summary>
[EditionFeature(Feature.BranchNetworking)]
public sealed record FirewallInspection(
    FirewallPolicyModifyState ModifyState,
    IReadOnlyList<FirewallRuleFacts> Rules);
