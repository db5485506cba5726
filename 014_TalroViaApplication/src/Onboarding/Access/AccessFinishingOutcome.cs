namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What finishing a controlled shop did, as a value a host can select a single
/// screen from.
///
/// <see cref="Result"/> is the whole of what a host is owed; the failure, the
/// shop and the seed outcome beside it let a printed result line carry their
/// detail.
/// </summary>
public sealed record AccessFinishingOutcome(
    AccessFinishingResult Result,
    AccessCallFailure? Failure = null,
    AccessFinishedShop? Shop = null,
    FirstRunSeedOutcome? Seed = null);
