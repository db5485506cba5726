using TalroVia.Domain.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>What the device's lockout record for one account said.</summary>
/// <param name="Status">Whether a record was there, matched this device, or was rejected.</param>
/// <param name="State">The lockout the record carries; <see cref="LockoutState.None"/> unless <paramref name="Status"/> is Present.</param>
public sealed record DeviceLockoutRead(DeviceLockoutRecordStatus Status, LockoutState State);
