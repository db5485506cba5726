namespace TalroVia.Persistence.Durability;

/// <summary>
/// Levels rise with severity, from 1 (Comfortable) to 4 (Exhausted), so a larger value is always
/// the worse state.
/// </summary>
public enum DiskSpaceLevel
{
    /// <summary>
    /// Above the warning height; nothing is surfaced.
    /// </summary>
    Comfortable = 1,

    /// <summary>
    /// Under the warning height: the answer communication may surface. The majority input
    /// is also here, because essential writes being allowed to finish is nothing like
    /// comfortable somewhere else.
    /// </summary>
    Warning = 2,

    /// <summary>
    /// At or under the floor: the ordinary-write policy has been applied and a major
    /// communication may be offered from here.
    /// </summary>
    AtFloor = 3,

    /// <summary>
    /// The operating system has already refused a write. Surfaced rather than normalised:
    /// the database's own space guard is specified to hold before the operating system has
    /// to, so this answer is the early signal that it did not.
    /// </summary>
    Exhausted = 4,
}
