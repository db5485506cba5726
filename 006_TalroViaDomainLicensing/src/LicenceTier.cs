namespace TalroVia.Domain.Licensing;

/// <summary>The tier a licence grants.</summary>
public enum LicenceTier : byte
{
    /// <summary>
    /// Values start at one; zero is not a defined tier.
    /// </summary>
    SyncDisabled = 1,
    FbrDiOnly = 2,
    SyncEnabled = 3,
}
