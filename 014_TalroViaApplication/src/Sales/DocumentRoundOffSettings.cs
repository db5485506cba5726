using TalroVia.Application.Payments;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Resolves the document round-off setting into a <see cref="DocumentRoundOffConfiguration"/>.
/// </summary>
/// <remarks>
/// The step and direction tokens resolve exactly as change rounding does, through
/// <see cref="ChangeRoundingSettings.Resolve"/>; the enabled flag decides whether they are read at all.
/// </remarks>
public static class DocumentRoundOffSettings
{
    /// <summary>
    /// Resolves the enabled flag and the two tokens into the policy a document is raised and printed
    /// with. Disabled resolves to no rounding, recognised and not inert.
    /// </summary>
    public static DocumentRoundOffConfiguration Resolve(
        bool enabled,
        string? stepToken,
        string? directionToken,
        long maximumScaledUnits,
        Currency currency)
    {
        // Disabled short-circuits before the tokens are read, so unreadable tokens on a disabled
        // setting never mark it unrecognised.
        if (!enabled)
        {
            return new DocumentRoundOffConfiguration(RoundOffPolicy.None, IsRecognised: true, IsInert: false);
        }

        ChangeRoundingConfiguration configuration = ChangeRoundingSettings.Resolve(
            stepToken, directionToken, maximumScaledUnits, currency);

        // Enabled and recognised, but with no step: the setting rounds nothing.
        bool inert = configuration.IsRecognised && configuration.Policy.Step == RoundOffStep.None;

        return new DocumentRoundOffConfiguration(configuration.Policy, configuration.IsRecognised, inert);
    }
}
