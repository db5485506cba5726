using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>One settings change's attribution — who declared it, and when.</summary>
[EditionFeature(Feature.Billing)]
public sealed record PaySettingsChange(DateTimeOffset At, Guid ActorUid, string ActorName);
