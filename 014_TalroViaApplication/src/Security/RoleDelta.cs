using System.Globalization;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>The rendering of a change to a role's permission grant for its audit row.</summary>
public static class RoleDelta
{
    /// <summary>Both sides of the delta: the holdings removed or changed, and the holdings added or changed.</summary>
    /// <param name="before">The grant before the change; empty when the role is being created.</param>
    /// <param name="after">The grant after the change.</param>
    /// <returns>The old side and the new side, ready to place in the audit row's two value fields.</returns>
    public static (string OldValue, string NewValue) Render(
        IReadOnlyDictionary<PermissionKey, PermissionLimit> before,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var removed = before.Where(holding => !after.TryGetValue(holding.Key, out var limit) || limit != holding.Value);
        var added = after.Where(holding => !before.TryGetValue(holding.Key, out var limit) || limit != holding.Value);
        return (Role.Render(removed), Role.Render(added));
    }

    /// <summary>Parses a comma-separated rendering back into permission names and limits. A bare name, or a value that is
    /// not a plain non-negative integer, maps to no number.</summary>
    /// <param name="text">A rendering of the form <c>name=units,name</c>.</param>
    /// <returns>The permission names with their limits.</returns>
    public static IReadOnlyDictionary<string, long?> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var permissions = new Dictionary<string, long?>(StringComparer.Ordinal);
        foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var at = token.IndexOf('=', StringComparison.Ordinal);
            if (at < 0)
            {
                permissions[token] = null;
                continue;
            }

            permissions[token[..at]] = long.TryParse(token[(at + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var units)
                ? units
                : null;
        }

        return permissions;
    }
}
