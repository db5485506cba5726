namespace TalroVia.Persistence.Device;

/// <summary>
/// Claims one of a branch's registers for this device. Every device tries the candidates in the
/// same order, so two devices of one branch settle on different registers.
/// </summary>
public static class RegisterClaim
{
    /// <summary>
    /// Keeps the register this device already holds when it is one of <paramref name="candidates"/>;
    /// otherwise writes the first candidate no other device holds to this device's row. When every
    /// candidate is held nothing is written and the holder of the first one is reported.
    /// </summary>
    /// <param name="registry">The device table, on the writer's connection.</param>
    /// <param name="candidates">The branch's registers, in the order every device tries them.</param>
    public static RegisterClaimOutcome Claim(DeviceRegistry registry, IReadOnlyList<Guid> candidates)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(candidates);
        var self = registry.ReadSelf();
        if (self is null || candidates.Count == 0)
        {
            return new RegisterClaimOutcome(null, null);
        }

        if (self.RegisterUid is { } held && candidates.Contains(held))
        {
            return new RegisterClaimOutcome(held, null);
        }

        foreach (var candidate in candidates)
        {
            if (registry.ReadRegisterHolder(candidate) is null)
            {
                registry.ClaimRegisterForSelf(candidate);
                return new RegisterClaimOutcome(candidate, null);
            }
        }

        return new RegisterClaimOutcome(null, registry.ReadRegisterHolder(candidates[0]));
    }
}
