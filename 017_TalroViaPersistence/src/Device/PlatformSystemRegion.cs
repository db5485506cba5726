using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Persistence.Device;

/// <summary>
/// Where the operating system says this computer is, for the onboarding defaults: read through
/// <see cref="CultureSystemRegion"/>, the runtime's culture region and IANA time zone.
/// </summary>
public sealed class PlatformSystemRegion : ISystemRegion
{
    private readonly CultureSystemRegion culture = new();

    public string? RegionCode => culture.RegionCode;

    public string? TimeZoneId => culture.TimeZoneId;
}
