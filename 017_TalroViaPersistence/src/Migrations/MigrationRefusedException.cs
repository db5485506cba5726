namespace TalroVia.Persistence.Migrations;

/// <summary>The migration's precondition on the datastore it would change does not
/// hold, so it refuses rather than constraining the change out of the data: what
/// is wrong, what to do, and that nothing was changed.</summary>
public sealed class MigrationRefusedException : System.Exception
{
    /// <param name="message">The plain-language refusal: the disagreement between
    /// the data and the shape, the recovery, and the unchanged datastore.</param>
    public MigrationRefusedException(string message)
        : base(message)
    {
    }
}
