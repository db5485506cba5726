using System;
using System.Collections.Immutable;
using System.Linq;

namespace TalroVia.Core.Input;

    /// <summary>
    /// A run of one-line entries, one per line, each held to the same rule.
    /// </summary>
    /// <description>
    /// <para>
    /// A pasted tab is taken as a new line, which is what a column copied out of
    /// a spreadsheet is.
    /// </para>
    /// </description>
public sealed class ListRule : IInputRule
{
    private readonly IInputRule _entry;
    private readonly int _maxEntries;

    /// <summary>
    /// Builds the rule.
    /// </summary>
    /// <param name="entry">The rule every entry is checked against.</param>
    /// <param name="maxEntries">The most entries the list may hold.</param>
    /// <exception cref="ArgumentNullException"><paramref name="entry"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxEntries"/> is not positive.</exception>
    public ListRule(IInputRule entry, int maxEntries = 500)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);

        _entry = entry;
        _maxEntries = maxEntries;
    }

    /// <summary>The rule each entry is held to.</summary>
    public IInputRule Entry => _entry;

    /// <inheritdoc />
    public InputKind Kind => _entry.Kind;

    /// <inheritdoc />
    public int MaxLength => (_entry.MaxLength + Environment.NewLine.Length) * _maxEntries;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        // The length check comes first so that an oversized paste is refused before it is split
        // into lines.
        if (proposed.Length > MaxLength)
        {
            return false;
        }

        var entries = Lines(proposed);
        // An empty string still splits into one empty entry, so an empty list is accepted only if
        // the entry rule accepts an empty string.
        return entries.Length <= _maxEntries && entries.All(_entry.Accepts);
    }

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // Tabs become line breaks before the split, so a pasted row of cells turns into one entry
        // per cell.
        return string.Join(
            '\n',
            Lines(pasted.Replace('\t', '\n')).Select(_entry.SanitisePaste));
    }

    /// <inheritdoc />
    /// <remarks>
    /// A line left empty once its entry is tidied is dropped rather than kept.
    /// </remarks>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Entries are tidied before the empty test, so a line holding only spaces or punctuation
        // that the entry drops is removed as well.
        return string.Join(
            '\n',
            Lines(text)
                .Select(line => _entry.Normalise(line).Trim())
                .Where(line => line.Length > 0));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Always <see cref="InputVerdict.Accepted" />.
    /// </remarks>
    public InputVerdict Validate(string text) => InputVerdict.Accepted;

    /// <summary>
    /// A CRLF pair is replaced before a lone CR, so "a\r\nb" gives two entries and not three.
    /// </summary>
    private static string[] Lines(string text) =>
        text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
}
