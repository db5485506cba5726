namespace TalroVia.Persistence.Engine;

/// <summary>
/// A SQLite operation returned a status other than <c>SQLITE_OK</c> (or <c>SQLITE_ROW</c>/
/// <c>SQLITE_DONE</c>, which the caller accepts explicitly).
/// </summary>
/// <remarks>
/// <c>ResultCode</c> and <c>ExtendedResultCode</c> are the raw engine codes; the extended code is
/// what distinguishes <c>SQLITE_CONSTRAINT_UNIQUE</c> from <c>SQLITE_CONSTRAINT_CHECK</c>.
/// </remarks>
public sealed class SqliteOperationException : InvalidOperationException
{
    /// <summary>
    /// The message is composed with the invariant culture, so codes and text read the same on any
    /// till locale; the raw parts stay on the properties for callers that branch on them.
    /// </summary>
    public SqliteOperationException(string operation, int resultCode, int extendedResultCode, string engineMessage)
        : base(BuildMessage(operation, resultCode, extendedResultCode, engineMessage))
    {
        Operation = operation;
        ResultCode = resultCode;
        ExtendedResultCode = extendedResultCode;
        EngineMessage = engineMessage;
    }

    public string Operation { get; }

    /// <summary>
    /// Compared by its low byte in classification, so an extended code placed here still maps to
    /// its primary family.
    /// </summary>
    public int ResultCode { get; }

    public int ExtendedResultCode { get; }

    public string EngineMessage { get; }

    private static string BuildMessage(string operation, int resultCode, int extendedResultCode, string engineMessage) =>
        FormattableString.Invariant($"SQLite returned {resultCode} (extended {extendedResultCode}) for '{operation}': {engineMessage}");
}
