using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Translatable words for a staff pay row whose departure was
/// never recorded.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record MissingExitWords(
    string LeftAt,
    string Save,
    string TimeName,
    string NoFix,
    string Placeholder);
