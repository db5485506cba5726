/*
 * Pairs numbered SQL placeholders with deferred bind calls, so query text and its arguments are
 * built in the same order. Bind later replays each call at its number.
 */
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

internal sealed class SqlArguments
{
	private readonly List<Action<sqlite3_stmt, int>> binders = new();

	internal string Add(Guid value) => Next((statement, index) => SecurityRowStamp.BindUid(statement, index, value));
	internal string Add(long value) => Next((statement, index) => raw.sqlite3_bind_int64(statement, index, value));
	internal string Add(string value) => Next((statement, index) => raw.sqlite3_bind_text(statement, index, value));

	internal void Bind(sqlite3_stmt statement)
	{
		for (int position = 0; position < this.binders.Count; position++)
		{
			this.binders[position](statement, position + 1);
		}
	}

	private string Next(Action<sqlite3_stmt, int> binder)
	{
		this.binders.Add(binder);
		// The count after adding is the 1-based index that Bind uses, so the first Add gives "?1".
		return FormattableString.Invariant($"?{this.binders.Count}");
	}
}
