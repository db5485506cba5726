using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// A foreign-key rejection traced back to a <em>row of the document</em> that
/// names a parent row this computer does not hold yet.
/// </summary>
[EditionFeature(Feature.MultiBranch)]
internal sealed class DocumentDependencyMissingException : Exception
{
	/// <summary>SQLITE_CONSTRAINT_FOREIGNKEY, the class the engine raises.</summary>
	internal const int ForeignKeyViolation = 787;

	internal DocumentDependencyMissingException(string table, string column, string parentTable)
		: base(FormattableString.Invariant(
			$"A '{table}' row names a row of '{parentTable}' through '{column}' that this computer does not hold yet."))
	{
	}
}
