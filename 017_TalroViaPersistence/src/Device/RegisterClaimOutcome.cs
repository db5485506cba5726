namespace TalroVia.Persistence.Device;

/// <summary>What a register claim came to.</summary>
/// <param name="RegisterUid">The register this device now holds, or <c>null</c> when none could be claimed.</param>
/// <param name="HeldByAnother">
/// When no register was free: the device holding the first candidate; otherwise <c>null</c>.
/// </param>
public sealed record RegisterClaimOutcome(Guid? RegisterUid, DeviceRecord? HeldByAnother);
