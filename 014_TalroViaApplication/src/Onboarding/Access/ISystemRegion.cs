/*
 * Exposes the system's region code and time zone identifier as strings.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface ISystemRegion
{
    string RegionCode { get; }

    string TimeZoneId { get; }
}
