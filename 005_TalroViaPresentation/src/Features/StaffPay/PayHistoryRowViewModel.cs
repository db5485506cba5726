using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One line of a person's pay history: from when the pay stood, what it was, who set it, and
/// whether a later correction replaced it.
/// </summary>
/// <param name="When">The date the pay took effect, as shown.</param>
/// <param name="Text">What the pay was.</param>
/// <param name="SetBy">Who set it.</param>
/// <param name="IsCorrected">True when a later correction replaced this line.</param>
/// <param name="CorrectionText">The words shown on a corrected line.</param>
/// <param name="EffectiveFrom">The date the pay took effect.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayHistoryRowViewModel(
    string When,
    string Text,
    string SetBy,
    bool IsCorrected,
    string CorrectionText,
    DateOnly EffectiveFrom)
{
    /// <summary>The correction words when the line was corrected; otherwise empty.</summary>
    public string CorrectionShown => IsCorrected ? CorrectionText : string.Empty;
}
