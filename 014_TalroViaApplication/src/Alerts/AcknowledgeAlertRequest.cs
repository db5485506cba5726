using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// What the front says when it marks an alert seen: which alert, for which subject, for which
/// occurrence, and how many entries it showed.
/// </summary>
[EditionFeature(Feature.OmnichannelSync)]
public readonly record struct AcknowledgeAlertRequest(
    string AlertId,
    Guid SubjectUid,
    DateOnly Occurrence,
    int Count);
