namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Folds missing strings into counted records.
///
/// Thread-safe, because the strings are asked for wherever the UI and the application layer
/// happen to be. The tally lives in memory only.
/// </summary>
public sealed class MissingStringLog : IMissingStringSink
{
    /// <summary>Guards the tally, and the snapshots read from it.</summary>
    private readonly Lock _gate = new();

    /// <summary>How often each key, language and kind was missed.</summary>
    private readonly Dictionary<(string Key, string Language, MissingStringKind Kind), int> _counts = [];

    /// <inheritdoc />
    public void MissingTranslation(ResourceKey key, LanguageTag language) =>
        Record(key, language, MissingStringKind.Translation);

    /// <inheritdoc />
    public void MissingResource(ResourceKey key, LanguageTag language) =>
        Record(key, language, MissingStringKind.Resource);

    /// <summary>Every record gathered so far, most frequent first and then by key name, so a
    /// developer reading the report always finds the worst offenders at the top.</summary>
    public IReadOnlyList<MissingStringRecord> Records
    {
        // Snapshots are built while holding the lock, so a record landing mid-read never throws
        // during enumeration.
        get
        {
            using (_gate.EnterScope())
            {
                // Keys are held as strings and rebuilt on read; order is by count descending, then
                // key name ordinal, so equal counts always list the same way.
                return [.. _counts
                    .Select(entry => new MissingStringRecord(
                        ResourceKey.For(entry.Key.Key),
                        LanguageTag.For(entry.Key.Language),
                        entry.Key.Kind,
                        entry.Value))
                    .OrderByDescending(record => record.Occurrences)
                    .ThenBy(record => record.Key.Value, StringComparer.Ordinal)];
            }
        }
    }

    /// <summary>True while nothing has gone wrong, so a view can hide its empty state instead of
    /// drawing a panel with no rows.</summary>
    public bool IsEmpty
    {
        get
        {
            using (_gate.EnterScope())
            {
                // Read under the lock, so the answer matches the state of the last record written.
                return _counts.Count == 0;
            }
        }
    }

    /// <summary>Forgets everything, returning the log to its just-constructed state.</summary>
    public void Clear()
    {
        using (_gate.EnterScope())
        {
            // Clearing under the lock means a record in progress lands entirely before the clear
            // or after it.
            _counts.Clear();
        }
    }

    /// <summary>Tallies one missing string, adding it if it is new.</summary>
    private void Record(ResourceKey key, LanguageTag language, MissingStringKind kind)
    {
        // The lock makes read-then-write atomic; two threads missing the same key count 2, not 1.
        using var _ = _gate.EnterScope();
        var slot = (key.Value, language.Value, kind);
        // The same key counts apart per language and kind, so a missing translation and a missing
        // resource keep separate tallies.
        _counts[slot] = _counts.TryGetValue(slot, out var seen) ? seen + 1 : 1;
    }
}
