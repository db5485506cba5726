using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What the operating system's firewall would currently do with this install.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record FirewallReachabilityReport(
    FirewallReachabilityVerdict Verdict,
    bool DiscoveryRuleHealthy,
    bool ChannelRuleHealthy,
    int BlockingRules,
    FirewallPolicyModifyState ModifyState,
    string ExecutablePath)
{
    /// <summary>
    /// Only these two verdicts offer a repair. Unknown and PolicyControlled never do, because a
    /// rewritten rule could not be shown to take effect.
    /// </summary>
    public bool IsRepairable =>
        Verdict is FirewallReachabilityVerdict.RulesMissing or FirewallReachabilityVerdict.BlockedByRule;
}

/// <summary>
/// Evaluates the firewall rules that apply to this install.
/// </summary>
[EditionFeature(Feature.LanSync)]
public static class FirewallReachability
{
    // The protocol numbers the canonical rules carry.
    public const int ProtocolTcp = 6;
    public const int ProtocolUdp = 17;

    /// <summary>
    /// Compared case-insensitively after trimming. A rule naming subnets explicitly, or listing
    /// LocalSubnet beside other addresses, does not count as canonical.
    /// </summary>
    public const string RequiredRemoteAddresses = "LocalSubnet";

    /// <summary>
    /// A canonical rule must carry both of these profiles. IsCanonicalAllow also rejects any rule
    /// that includes Public.
    /// </summary>
    public const FirewallProfiles RequiredProfiles = FirewallProfiles.Domain | FirewallProfiles.Private;

    public static FirewallReachabilityReport Evaluate(FirewallInspection? inspection, string executablePath)
    {
        // A missing inspection or path yields Unknown with no rule counted. A null path is
        // reported back as an empty string, so the report never holds null.
        if (inspection is null || string.IsNullOrWhiteSpace(executablePath))
            return new FirewallReachabilityReport(
                FirewallReachabilityVerdict.Unknown,
                DiscoveryRuleHealthy: false,
                ChannelRuleHealthy: false,
                BlockingRules: 0,
                inspection?.ModifyState ?? FirewallPolicyModifyState.Unknown,
                executablePath ?? string.Empty);

        // Blocks are counted on every rule naming this program, whatever its port or protocol,
        // because an inbound block overrides any allow.
        int blocking = inspection.Rules.Count(r => IsBlockingThisProgram(r, executablePath));

        // Discovery is UDP 47707, the sync channel TCP 47708.
        bool discovery = inspection.Rules.Any(r => IsCanonicalAllow(r, executablePath, ProtocolUdp, 47707));
        bool channel = inspection.Rules.Any(r => IsCanonicalAllow(r, executablePath, ProtocolTcp, 47708));

        // Order matters in Decide. Policy comes first, then blocks, then healthy rules, and only
        // after those can missing rules be blamed.
        var verdict = Decide(inspection.ModifyState, blocking, discovery, channel);
        return new FirewallReachabilityReport(verdict, discovery, channel, blocking, inspection.ModifyState, executablePath);
    }

    private static FirewallReachabilityVerdict Decide(FirewallPolicyModifyState state, int blocking, bool discovery, bool channel)
    {
        // Inbound block above everything: when live policy no longer inspects inbound
        // traffic there is no arrangement of rules to report on, and repairing would only
        // add a rule the policy then refuses to run.
        if (state == FirewallPolicyModifyState.InboundBlocked)
            return FirewallReachabilityVerdict.PolicyControlled;

        // A block outranks healthy allows. With both sync rules present and one block, the verdict
        // is still BlockedByRule.
        if (blocking > 0)
            return FirewallReachabilityVerdict.BlockedByRule;

        if (discovery && channel)
            return FirewallReachabilityVerdict.Reachable;

        // A GPO override reports nothing as GPO at the rule level, so absence of our rules
        // under one is not evidence. An undetectable state is treated the same way:
        // lacking the answer is grounds for pointing at policy, never for a repair offer.
        if (state is FirewallPolicyModifyState.GroupPolicyOverride or FirewallPolicyModifyState.Unknown)
            return FirewallReachabilityVerdict.PolicyControlled;

        // This is reached only under local control with at least one rule unhealthy and nothing
        // blocking, the sole case where adding rules is expected to help.
        return FirewallReachabilityVerdict.RulesMissing;
    }

    /// <summary>
    /// An enabled inbound block attributed to this program.
    ///
    /// Matches on the program rather than on a protocol or a port.
    /// </summary>
    private static bool IsBlockingThisProgram(FirewallRuleFacts rule, string executablePath) =>
        rule.Enabled
        && rule.Direction == FirewallRuleDirection.Inbound
        && rule.Action == FirewallRuleAction.Block
        && NamesThisProgram(rule, executablePath);

    /// <summary>
    /// An enabled inbound allow for this program on the given protocol and port, on the
    /// domain and private profiles only and limited to the local subnet.
    /// </summary>
    private static bool IsCanonicalAllow(FirewallRuleFacts rule, string executablePath, int protocol, int port) =>
        rule.Enabled
        && rule.Direction == FirewallRuleDirection.Inbound
        && rule.Action == FirewallRuleAction.Allow
        && NamesThisProgram(rule, executablePath)
        && rule.Protocol == protocol
        && CoversPort(rule.LocalPorts, port)
        && (rule.Profiles & RequiredProfiles) == RequiredProfiles
        && (rule.Profiles & FirewallProfiles.Public) == FirewallProfiles.None
        && IsLocalSubnetOnly(rule.RemoteAddresses);

    /// <summary>
    /// An empty application name never matches. Rules without a program therefore neither block nor
    /// allow for this check.
    /// </summary>
    private static bool NamesThisProgram(FirewallRuleFacts rule, string executablePath) =>
        !string.IsNullOrWhiteSpace(rule.ApplicationName)
        && string.Equals(Normalise(rule.ApplicationName), Normalise(executablePath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quotes, surrounding whitespace and trailing backslashes are dropped, and forward slashes
    /// become backslashes. For example, "\"C:/App/x.exe\"" and "C:\\App\\x.exe" compare equal.
    /// </summary>
    private static string Normalise(string path) =>
        path.Trim().Trim('"').TrimEnd('\\').Replace('/', '\\');

    private static bool CoversPort(string? localPorts, int port)
    {
        if (string.IsNullOrWhiteSpace(localPorts))
            return false;

        // Comma-separated integers. A range or a named port does not count.
        foreach (var part in localPorts.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // For example, "47707, 47708" covers 47708, but "47700-47710" does not, since a range
            // fails to parse.
            if (int.TryParse(part, out var number) && number == port)
                return true;
        }
        return false;
    }

    private static bool IsLocalSubnetOnly(string? remoteAddresses) =>
        string.Equals(remoteAddresses?.Trim(), RequiredRemoteAddresses, StringComparison.OrdinalIgnoreCase);
}

[EditionFeature(Feature.LanSync)]
public sealed record FirewallRepairOutcome(FirewallRepairVerdict Verdict, FirewallReachabilityReport After);

/// <summary>
/// Whether a repair script is ours to write into a machine we do not own outright.
/// </summary>
[EditionFeature(Feature.LanSync)]
public static class FirewallRepairScope
{
    /// <summary>
    /// True when the executable lives strictly inside one of the protected roots.
    /// </summary>
    public static bool IsMachineWide(string executablePath, IEnumerable<string> protectedRoots)
    {
        ArgumentNullException.ThrowIfNull(protectedRoots);
        if (string.IsNullOrWhiteSpace(executablePath))
            return false;

        string path = Normalise(executablePath);
        foreach (string root in protectedRoots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;
            // The separator is added after normalising so that a root of C:\Prog does not match
            // C:\Program Files\x.exe.
            string prefix = Normalise(root) + "\\";
            // Strictly inside, not equal to the root itself.
            if (path.Length > prefix.Length
                && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Either entry may be empty where the folder is unavailable. IsMachineWide skips blank roots.
    /// </summary>
    public static IReadOnlyList<string> ProtectedRoots() =>
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ];

    private static string Normalise(string path) =>
        path.Trim().Trim('"').TrimEnd('\\').Replace('/', '\\');
}
