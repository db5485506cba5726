using System.Globalization;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>The machine's own statement of where it is, read from the runtime rather than carried in a file.</summary>
public sealed class CultureSystemRegion : ISystemRegion
{
	/// <summary>Two letters, not a culture name. <c>en-GB</c> and <c>en-US</c> name the same language but different places; telling them apart is the whole point of asking.</summary>
	public string? RegionCode
	{
		get
		{
			try
			{
				string name = CultureInfo.CurrentCulture.Name;

				// `RegionInfo` resolves a neutral culture to its language's dominant territory — `en` to `en-US` — so a machine whose culture is the bare language would be reported as being in a place it never said it was. Neutral cultures carry no region to report.
				return name.Length == 0 || !name.Contains('-', StringComparison.Ordinal) ? null : new RegionInfo(name).TwoLetterISORegionName;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
	}

	/// <summary>The IANA identifier, on every platform: where the runtime reports a Windows id, it is converted, and an id with no IANA equivalent reads as null.</summary>
	public string? TimeZoneId
	{
		get
		{
			TimeZoneInfo zone = TimeZoneInfo.Local;

			// On Linux and macOS the local id is already IANA. On Windows it usually is not and
			// goes through conversion.
			if (zone.HasIanaId)
			{
				return zone.Id;
			}

			return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string? iana) ? iana : null;
		}
	}
}
