using TalroVia.Core.Localisation;

namespace TalroVia.Core.Support;

/// <summary>
/// The company's other surfaces, as they appear to a person already using
/// the service: where it is sold, and a page of its own that says how it
/// handles their data.
/// </summary>
public static class TelmeZoLinks
{
    /// <summary>
    /// Any region without its own notice, including one added to the enum later, falls through to
    /// the general privacy page rather than failing.
    /// </summary>
    public static Uri PrivacyFor(PrivacyNoticeRegion region) => region switch
    {
        PrivacyNoticeRegion.UnitedKingdom => PrivacyUnitedKingdom,
        PrivacyNoticeRegion.Europe => PrivacyEurope,
        _ => Privacy,
    };

    /// <summary>
    /// A code that no preset knows, or a preset whose regional notice is not yet published, gets
    /// the general page, so an unpublished regional link is never handed out.
    /// </summary>
    public static Uri PrivacyForRegion(string regionCode, CountryPresets presets)
    {
        // Only the presets are checked here; the region code goes to the lookup as given, and a
        // miss there is handled below.
        ArgumentNullException.ThrowIfNull(presets);

        var preset = presets.Find(regionCode);
        return preset is not null && preset.PrivacyNoticePublished
            ? PrivacyFor(preset.PrivacyNotice)
            : Privacy;
    }

    /// <summary>Where this data is kept and what a person may ask for.</summary>
    public static readonly Uri Privacy = new("https://pos-vendor.example/privacy");

    /// <summary>
    /// These two are returned only from PrivacyFor, never chosen directly by region code.
    /// </summary>
    public static readonly Uri PrivacyUnitedKingdom = new("https://pos-vendor.example/privacy/uk");

    public static readonly Uri PrivacyEurope = new("https://pos-vendor.example/privacy/eu");

    /// <summary>What may be asked of a shop that uses this.</summary>
    public static readonly Uri Terms = new("https://pos-vendor.example/terms");

    /// <summary>What it costs, and how to get it.</summary>
    public static readonly Uri Pricing = new("https://pos-vendor.example/pricing");

    /// <summary>The product's own page.</summary>
    public static readonly Uri Website = new(Pricing, "/");

    /// <summary>Where the product is downloaded from.</summary>
    public static readonly Uri Download = new(Website, "/download");
}
