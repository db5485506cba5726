using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The development harness's own entitlement answer. It grants nothing: its
/// standing is always empty.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class DevLicence
{
    /// <summary>The environment variable name of the development licence.</summary>
    public const string Variable = "TALROVIA_DEV_LICENCE";

    /// <summary>The trial days left seeded for development.</summary>
    public const int DefaultTrialDaysLeft = 5;

    /// <summary>Always null.</summary>
    public static LicenceStanding? Standing(
        Func<string, string?>? environment = null,
        DateTimeOffset? now = null) => null;
}
