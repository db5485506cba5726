namespace TalroVia.Core.Localisation;

/// <summary>
/// Which privacy-notice regime governs a market, and so which privacy page a person is shown.
/// A market without a regional notice reads the general one.
/// </summary>
public enum PrivacyNoticeRegion
{
    /// <summary>No regional notice: the general privacy page.</summary>
    General,

    /// <summary>The United Kingdom's notice.</summary>
    UnitedKingdom,

    /// <summary>The European notice.</summary>
    Europe,
}
