using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// SPEC-F17 §5.10's mark — when a phone-granted trial was granted and when it ends.
/// </summary>
[EditionFeature(Feature.Licensed)]
public sealed record PhoneTrialMark(DateTimeOffset GrantedAt, DateTimeOffset Ends);
