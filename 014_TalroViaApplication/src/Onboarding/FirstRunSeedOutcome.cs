namespace TalroVia.Application.Onboarding;

/// <summary>
/// How a first-run seed run ended, and the administrator it left signed in when
/// seeded.
/// </summary>
/// <param name="Verdict">The whole run's verdict.</param>
/// <param name="StoppedAt">The failing step; <see langword="null"/> when seeded.</param>
/// <param name="Detail">The failing step's own detail; 0 when seeded.</param>
/// <param name="AdministratorUid">Signed-in administrator; <see langword="null"/> unless seeded.</param>
public readonly record struct FirstRunSeedOutcome(
    OnboardingVerdict Verdict,
    FirstRunSeedStep? StoppedAt,
    int Detail,
    Guid? AdministratorUid)
{
    /// <summary>
    /// <see langword="true"/> iff the verdict is Applied and no failing step is named.
    /// </summary>
    public bool Seeded => Verdict == OnboardingVerdict.Applied && StoppedAt is null;
}
