namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The values start at one, so an unset zero is none of these outcomes.
/// </summary>
public enum NewerDataRestoreOutcome
{
    /// <remarks>Staged for the next start; the shell needs nothing -- a restore ends in a restart, and whatever was open is going anyway.</remarks>
    Staged = 1,
    /// <remarks>Nothing worth stopping for: no connection, or the shop genuinely started from scratch.</remarks>
    NotChecked = 2,
    /// <remarks>Newer than this copy. The hard launch-time block, reached the same way because this point cannot differ from it.</remarks>
    NewerVersion = 3,
    /// <remarks>The requested backup could not be opened or staged one way an attempt can fail.</remarks>
    Failed = 4
}
