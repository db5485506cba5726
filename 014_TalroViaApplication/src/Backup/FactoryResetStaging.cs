namespace TalroVia.Application.Backup;

/// <summary>What the store did with a request to stage a factory reset.</summary>
public enum FactoryResetStaging
{
    /// <summary>The reset is written down and runs before the shop next opens.</summary>
    Staged = 0,

    /// <summary>A block was found; the answer names it.</summary>
    Blocked = 1,

    /// <summary>Staging failed; the answer's detail says why.</summary>
    Failed = 2,
}
