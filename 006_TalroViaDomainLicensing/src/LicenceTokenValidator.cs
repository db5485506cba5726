namespace TalroVia.Domain.Licensing;

/// <summary>Immutable device context for one validation.</summary>
public sealed record LicenceValidationContext(Guid DeviceId, byte[] DeviceBinding, DateTimeOffset EffectiveNow);

/// <summary>Thrown when licence token validation fails.</summary>
public sealed class LicenceTokenValidationException(LicenceValidationFailure failure)
    : Exception($"Licence token validation failed: {failure}.")
{
    public LicenceValidationFailure Failure { get; } = failure;
}
