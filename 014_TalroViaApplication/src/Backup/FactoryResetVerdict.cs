namespace TalroVia.Application.Backup;

/// <summary>
/// How a factory reset request ended. The screen's own names for the same refusals are kept
/// beside them.
/// </summary>
public enum FactoryResetVerdict
{
    /// <summary>The reset was staged.</summary>
    Staged = 0,

    /// <summary>The confirmation word was not typed.</summary>
    RefusedNotConfirmed = 1,

    /// <summary>The password is not the signed-in administrator's.</summary>
    RefusedWrongPassword = 2,

    /// <summary>The store reported a block; the outcome names it.</summary>
    RefusedBlocked = 3,

    /// <summary>The server could not be reached.</summary>
    RefusedServerUnreachable = 4,

    /// <summary>Staging failed; the outcome's detail says why.</summary>
    Failed = 5,

    /// <summary>The screen's name for <see cref="RefusedNotConfirmed"/>.</summary>
    PhraseMismatch = RefusedNotConfirmed,

    /// <summary>The screen's name for <see cref="RefusedWrongPassword"/>.</summary>
    IncorrectPassword = RefusedWrongPassword,

    /// <summary>The screen's name for <see cref="RefusedBlocked"/>.</summary>
    Prohibited = RefusedBlocked,

    /// <summary>The screen's name for <see cref="RefusedServerUnreachable"/>.</summary>
    ServerUnreachable = RefusedServerUnreachable,
}
