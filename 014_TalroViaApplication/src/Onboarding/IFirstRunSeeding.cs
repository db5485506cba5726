namespace TalroVia.Application.Onboarding;

/// <summary>
/// First-run seeding: the business-type foundation plan, wired.
///
/// Service-owned. The wizard classes are a presentation and have
/// no database reference by design (<c>OnboardingLifetime.cs</c>), so what the plan
/// called <c>FirstRunSeedService</c> lives here instead - called once, on the
/// click that reaches the final step, with the whole answer in hand.
///
/// One transaction for the whole sequence, by the writer's own rule
/// (<c>AuditedSynchronisableEntityWriter</c>: one commit for the whole call),
/// which is what makes the failure path true: a refusal on step N
/// leaves no foundation row behind, so idempotence and half-seeded recovery are
/// not handled near this code - they do not arise from it.
/// </summary>
public interface IFirstRunSeeding
{
    /// <param name="seed">The answers, typed at this branch's own boundary.</param>
    /// <param name="authorityHolds">
    /// How this computer's bootstrap authority is checked at the commit:
    /// named, never assumed, because the elevation that granted it
    /// was consumed before the operator had done anything. Asked immediately
    /// before the commit: a correctness question asked after the first write is
    /// already made is asked too late.
    /// </param>
    Task<FirstRunSeedOutcome> SeedAsync(FirstRunSeed seed, Func<bool> authorityHolds, CancellationToken cancellationToken = default);
}
