using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// A document round-off setting resolved for one raise.
/// </summary>
/// <param name="Policy">The policy a document is raised and printed with.</param>
/// <param name="IsRecognised">
/// Whether the setting's step and direction resolved to what they name; always <c>true</c> when the
/// setting is disabled.
/// </param>
/// <param name="IsInert">
/// The setting is enabled and recognised, but its step rounds nothing.
/// </param>
public readonly record struct DocumentRoundOffConfiguration(
    RoundOffPolicy Policy,
    bool IsRecognised,
    bool IsInert);
