namespace TalroVia.Application.Onboarding;

/// <summary>
/// One thing in the installed firm's own setup that does not match the merchant's
/// declared situation.
/// </summary>
/// <remarks>
/// The checklist records <em>intent</em> - this control is set up or it was skipped - and an
/// import, a manual setting, or a restored backup can leave that record behind the reality.
/// </remarks>
public enum OnboardingGap
{
    /// <summary>
    /// The merchant declared verified backups, the checklist says done, and no backup
    /// location is configured.
    /// </summary>
    VerifiedBackup = 1,

    /// <summary>
    /// The merchant is sales-tax registered, and the step was marked done
    /// without the merchant saving their tax rates and categories.
    /// </summary>
    TaxRates = 2,

    /// <summary>
    /// A money drawer was chosen, and the step was marked done without the
    /// device ever being driven to open one.
    /// </summary>
    HardwareUntested = 3,

    /// <summary>
    /// The checklist says printing formats are chosen, and none of them is applied
    /// to printing on this install.
    /// </summary>
    FormatsNotApplied = 4
}
