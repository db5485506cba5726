using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Options used to decorate the app shell with "access finishing" services.
/// </summary>
public sealed record AccessFinishingOptions(
    bool Licensed,
    ProductEdition Edition,
    Guid BranchUid);
