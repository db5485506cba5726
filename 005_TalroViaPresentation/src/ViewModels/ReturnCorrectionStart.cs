namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Sales;

/// <summary>
/// Where the manager landed after choosing Fix, and — when nothing could start — which fact
/// stopped it.
/// </summary>
/// <param name="Kind">Which branch of the choice flow the manager reached.</param>
/// <param name="Verdict">The named fact that stopped the correction, when there is one.</param>
public readonly record struct ReturnCorrectionStart(
    ReturnCorrectionStartKind Kind, ReturnCorrectionVerdict Verdict = default);
