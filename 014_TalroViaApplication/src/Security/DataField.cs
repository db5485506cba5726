namespace TalroVia.Application.Security;

/// <summary>
/// One column a report endpoint can project, and the permission that admits it.
///
/// <para>
/// The two declarations travel together: citing the field and naming the permission it needs
/// are one act.
/// </para>
///
/// <para>
/// <see cref="Name"/> is the wire name. <see cref="Read"/> projects the value out of a source
/// row, so a field that is declared here and not granted is simply never read.
/// </para>
/// </summary>
public sealed record DataField<TSource>(string Name, PermissionKey? RequiredPermission, Func<TSource, object?> Read);

/// <summary>
/// One projected row: the requested columns the caller may hold, and nothing else.
///
/// A requested column readable by nobody is <em>absent</em>, not null — "the report has no cost
/// column" and "the report has a cost column that happens to be empty" are different statements
/// and only one of them is true for the unauthorised caller.
/// </summary>
public sealed class PermittedRow
{
    /// <summary>
    /// Internal so rows come only from the projection code; callers cannot build a row that
    /// includes an ungranted column.
    /// </summary>
    internal PermittedRow(IReadOnlyList<KeyValuePair<string, object?>> values) => this.Values = values;

    /// <summary>
    /// The projected columns, in the order they were supplied. Lookup is by name
    /// (<see cref="Contains"/>, <see cref="this[string]"/>).
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, object?>> Values { get; }

    /// <summary>
    /// Whether the column is present at all — the distinction the absence rule exists to make.
    /// </summary>
    public bool Contains(string field)
    {
        // Linear ordinal scan; rows are small and names are case-sensitive, so "Cost" does not
        // find "cost".
        ArgumentNullException.ThrowIfNull(field);
        foreach (var entry in this.Values)
        {
            if (StringComparer.Ordinal.Equals(entry.Key, field))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The column's value. Throws when the column is absent from the row.</summary>
    public object? this[string field]
    {
        get
        {
            ArgumentNullException.ThrowIfNull(field);
            foreach (var entry in this.Values)
            {
                // Returns the first match; if a name appeared twice, later entries would be
                // unreachable through this indexer.
                if (StringComparer.Ordinal.Equals(entry.Key, field))
                {
                    return entry.Value;
                }
            }

            // Absent and null are kept apart: a present column with a null value returns null, an
            // absent one throws.
            throw new KeyNotFoundException(
                $"'{field}' is not in this row. Either the field does not exist or the role may not " +
                "see it — SEC-PRM-007 removes data rather than blanking it, so there is no null to return.");
        }
    }
}
