using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
///   A cached catalogue's vocabulary: every word sits in one character buffer, so scan, prefix
///   and misspelling probes compare spans without building a string per word.
/// </summary>
internal sealed class WordTable
{
    private readonly char[] text;
    private readonly int[] start;
    private readonly bool[] scanned;

    /// <summary><paramref name="sorted"/> arrives ordinal-sorted and distinct. Buffer slack is a
    ///   terminator per word: a word must not run into the next one and phantom-match in a probe.</summary>
    internal WordTable(string[] sorted, bool[] heldAsReal)
    {
        // The start array has one more entry than there are words, so a word's length is start[i +
        // 1] - start[i] - 1 for every index, the last included.
        start = new int[sorted.Length + 1];
        scanned = new bool[sorted.Length];
        // Only words held as real and written in Latin letters alone are scanned by the probes.
        var total = 0;

        for (var index = 0; index < sorted.Length; index++)
        {
            start[index] = total;
            scanned[index] = heldAsReal[index] && WordText.IsLatinOnly(sorted[index]);
            total += sorted[index].Length + 1;
        }

        start[^1] = total;
        // A new char array is zero-filled, so each terminator slot holds '\0'.
        text = new char[total];

        for (var index = 0; index < sorted.Length; index++)
            sorted[index].CopyTo(0, text, start[index], sorted[index].Length);
    }

    internal int Count => scanned.Length;

    internal ReadOnlySpan<char> Buffer => text;

    internal ReadOnlySpan<char> this[int index] =>
        text.AsSpan(start[index], start[index + 1] - start[index] - 1);

    /// <summary>Whether the probes read this word.</summary>
    internal bool IsScanned(int index) => scanned[index];

    /// <summary>A word's length, without the terminator.</summary>
    internal int LengthOf(int index) => start[index + 1] - start[index] - 1;

    internal string Materialise(int index) => new(text.AsSpan(start[index], start[index + 1] - start[index] - 1));

    /// <summary>A word's first character's offset in the buffer.</summary>
    internal int StartOf(int index) => start[index];

    /// <summary>The index of the word a buffer position lies in, found by binary search.</summary>
    internal int WordAt(int position)
    {
        // The search runs only over the word starts, not the end entry. For a position inside a
        // word, ~found is the next word's index, so one is subtracted. A terminator position maps
        // to the word before it.
        var found = Array.BinarySearch(start, 0, scanned.Length, position);
        return found < 0 ? ~found - 1 : found;
    }

    /// <summary>The first word that does not sort below <paramref name="value"/> in ordinal order.</summary>
    internal int LowerBound(ReadOnlySpan<char> value)
    {
        var low = 0;
        var high = scanned.Length;

        while (low < high)
        {
            var middle = low + ((high - low) >> 1);

            // The comparison is ordinal, which matches the order the words are sorted in.
            if (this[middle].SequenceCompareTo(value) < 0)
                low = middle + 1;
            else
                high = middle;
        }

        return low;
    }

    /// <summary>The index of the word equal to <paramref name="value"/>, or -1.</summary>
    internal int IndexOf(ReadOnlySpan<char> value)
    {
        var index = LowerBound(value);

        return index < scanned.Length && this[index].SequenceEqual(value) ? index : -1;
    }
}
