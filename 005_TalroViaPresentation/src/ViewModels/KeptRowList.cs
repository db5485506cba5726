using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>How one row list changes to match a fresh projection without flicker.</summary>
/// <remarks>
/// Rows that are kept stay the same object and raise nothing; only placements and removals
/// are raised as incremental changes, instead of a reset that rebuilds every row.
/// </remarks>
internal static class KeptRowList
{
    /// <remarks>Whether anything moved: a placement or a removal then — a value that changed <i>within</i> a kept row notifies that row's own controls instead.</remarks>
    internal static bool Apply<T>(ObservableCollection<T> rows, List<T> desired)
        where T : class
    {
        var moved = false;

        // Each requested row ends at its own index: already there, or found further down and moved up, or new and inserted.
        for (var index = 0; index < desired.Count; index++)
        {
            // Matching is by reference: an equal but new row object counts as a different row and
            // is inserted.
            if (index < rows.Count && ReferenceEquals(rows[index], desired[index]))
            {
                continue;
            }

            moved = true;
            var found = -1;
            // The scan starts after the index, since rows before it already match the desired
            // ones.
            for (var scan = index + 1; scan < rows.Count; scan++)
            {
                if (ReferenceEquals(rows[scan], desired[index]))
                {
                    found = scan;
                    break;
                }
            }

            if (found >= 0)
            {
                // Moving the existing object keeps it and its controls; only a row not found
                // further down is inserted.
                rows.Move(found, index);
            }
            else
            {
                // An insert pushes every later row down by one, so an unmatched row drifts toward
                // the end, where the trim removes it.
                rows.Insert(index, desired[index]);
            }
        }

        // Extras from the end shrink the page; earlier ones are placed or moved away above, so removing from the end never takes a row that still belongs.
        while (rows.Count > desired.Count)
        {
            // Removed from the end so each removal touches only the last row and does not shift
            // indexes. Example: rows A,B,C with desired C,A gives C,A,B after the loop, then B is
            // removed.
            rows.RemoveAt(rows.Count - 1);
            moved = true;
        }

        return moved;
    }
}
