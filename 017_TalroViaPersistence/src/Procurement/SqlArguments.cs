using TalroVia.Core.Monetary;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>SqlArguments implementation.</summary>
internal sealed class SqlArguments
{
	/// <summary>
	/// Each entry binds one parameter; its position in this list is its SQL placeholder number, so
	/// binders are only ever appended.
	/// </summary>
	private readonly List<Action<sqlite3_stmt, int>> binders = new();

	/// <summary>Add method.</summary>
	/// <param name="value">The value value used by the operation.</param>
	/// <returns>The value produced by this operation.</returns>
	internal string Add(Guid value) => Next((statement, index) => SecurityRowStamp.BindUid(statement, index, value));
	/// <summary>Add method.</summary>
	/// <param name="value">The value value used by the operation.</param>
	/// <returns>The value produced by this operation.</returns>
	internal string Add(long value) => Next((statement, index) => raw.sqlite3_bind_int64(statement, index, value));
	/// <summary>Add method.</summary>
	/// <param name="value">The value value used by the operation.</param>
	/// <returns>The value produced by this operation.</returns>
	internal string Add(string value) => Next((statement, index) => raw.sqlite3_bind_text(statement, index, value));

	/// <summary>Bind method.</summary>
	/// <param name="statement">The statement value used by the operation.</param>
	internal void Bind(sqlite3_stmt statement)
	{
		// SQLite parameter indexes start at 1, hence position + 1; Bind must run on a statement
		// prepared from text that used the placeholders this instance returned.
		for (int position = 0; position < this.binders.Count; position++)
		{
			this.binders[position](statement, position + 1);
		}
	}

	/// <summary>Next method.</summary>
	/// <param name="binder">The binder value used by the operation.</param>
	/// <returns>The value produced by this operation.</returns>
	private string Next(Action<sqlite3_stmt, int> binder)
	{
		this.binders.Add(binder);
		// The placeholder names the number this value got, so "?3" always binds the third value
		// added, whatever order the placeholders appear in the SQL.
		return FormattableString.Invariant($"?{this.binders.Count}");
	}
}
