using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Sorts a <see cref="BrarivanTable"/>'s rows by one row property when no screen sorts them itself: values compare
/// as themselves (numbers as numbers, dates as dates), text ignoring case; rows without the value come after the rest when ascending.
/// </summary>
public static class BrarivanTableSort
{
    public static IEnumerable Sort(IEnumerable source, string memberPath, ListSortDirection direction)
    {
        ArgumentNullException.ThrowIfNull(source);
        var rows = source.Cast<object?>().ToList();
        var comparer = Comparer<object?>.Create(Compare);
        var sorted = direction == ListSortDirection.Ascending
            ? rows.OrderBy(row => ValueOf(row, memberPath), comparer)
            : rows.OrderByDescending(row => ValueOf(row, memberPath), comparer);
        return sorted.ToList();
    }

    // Follows a dotted path of public properties; a missing step gives null.
    private static object? ValueOf(object? row, string path)
    {
        object? value = row;
        foreach (var step in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (value is null)
                return null;
            value = value.GetType().GetProperty(step, BindingFlags.Public | BindingFlags.Instance)?.GetValue(value);
        }

        return value;
    }

    private static int Compare(object? left, object? right)
    {
        if (left is null || right is null)
            return left is null ? (right is null ? 0 : 1) : -1;
        if (left is string a && right is string b)
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        if (left.GetType() == right.GetType() && left is IComparable comparable)
            return comparable.CompareTo(right);
        return string.Compare(left.ToString(), right.ToString(), StringComparison.CurrentCultureIgnoreCase);
    }
}
