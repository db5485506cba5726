using System.Collections.ObjectModel;

namespace TalroVia.Presentation.Setup;

/// <summary>The held rows of a token-list chip set, kept in step with the
/// page VM's value: existing rows keep their identity between syncs, new
/// or renamed names get new rows, gone names drop with their row.
/// Ordinal-ignore-case, like the value.</summary>
public sealed class ReasonRowCollection : ObservableCollection<ReasonRowViewModel>
{
    /// <summary>Brings <see cref="Items"/> into step with the VM's
    /// <paramref name="names"/>: same count, same order, each row carrying
    /// the name it stands for, its place and whether it is new. Existing
    /// rows keep their identity; names the collection does not hold yet
    /// get new ones.</summary>
    public void Sync(
        IReadOnlyList<string> names,
        Func<string, ReasonRowViewModel> create,
        Func<string, bool> isNew)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(isNew);

        // Keyed ignoring case, so a name whose case changes keeps its row; the row's own Name
        // keeps the old case.
        var existing = new Dictionary<string, ReasonRowViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var held in this)
        {
            existing[held.Name] = held;
        }

        List<ReasonRowViewModel> next = new(names.Count);
        foreach (var name in names)
        {
            // A name with no held row gets a new one from create, so rows are built only for names
            // added since the last sync.
            next.Add(existing.TryGetValue(name, out var held) ? held : create(name));
        }

        // Removes rows absent from next first, walking backwards so removals don't shift indexes
        // still to be checked.
        for (var index = Count - 1; index >= 0; index--)
        {
            if (!next.Contains(this[index]))
            {
                RemoveAt(index);
            }
        }

        // Moves or inserts each wanted row into its place, leaving rows already in place alone.
        // Move keeps the row's identity and sends a move notification, not a remove and an add.
        for (var index = 0; index < next.Count; index++)
        {
            if (index < Count && ReferenceEquals(this[index], next[index]))
            {
                continue;
            }

            var current = IndexOf(next[index]);
            if (current >= 0)
            {
                Move(current, index);
            }
            else
            {
                Insert(index, next[index]);
            }
        }

        // Places are set only after the order is final, so the first row cannot move up and the
        // last cannot move down.
        for (var index = 0; index < next.Count; index++)
        {
            next[index].Update(index, next.Count, isNew(next[index].Name));
        }
    }

    /// <summary>Re-resolves every held row's own texts.</summary>
    public void RefreshAll()
    {
        foreach (var row in this)
        {
            row.Refresh();
        }
    }
}
