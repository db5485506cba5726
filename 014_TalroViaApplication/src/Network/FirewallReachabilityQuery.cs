using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The firewall's answer about one install, asked from wherever the install itself is.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed class FirewallReachabilityQuery : IFirewallReachabilityQuery
{
    /// <summary>
    /// Inspection happens on every Read, and nothing is cached between calls.
    /// </summary>
    private readonly IFirewallInspector _inspector;
    /// <summary>
    /// The path is resolved on each Read rather than once at construction, so every report uses the
    /// current value.
    /// </summary>
    private readonly Func<string> _executablePath;

    public FirewallReachabilityQuery(IFirewallInspector inspector, Func<string> executablePath)
    {
        ArgumentNullException.ThrowIfNull(inspector);
        ArgumentNullException.ThrowIfNull(executablePath);
        _inspector = inspector;
        _executablePath = executablePath;
    }

    public FirewallReachabilityReport Read() =>
        FirewallReachability.Evaluate(_inspector.Read(), _executablePath());
}
