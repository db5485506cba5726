using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Builders for highlighted text. Pure and static so the per-row work stays
/// allocation-light and trivially testable.</summary>
public static class SearchText
{
    /// <summary>A single non-highlighted segment, or nothing when <paramref name="text"/> is
    /// empty — so holders can lay this out unconditionally.</summary>
    public static IReadOnlyList<TextSegment> Plain(string text) =>
        text.Length == 0 ? Array.Empty<TextSegment>() : new[] { new TextSegment(text, IsMarked: false) };

    /// <summary>Segments for <paramref name="text"/> with <paramref name="spans"/> marked. An
    /// empty span set yields the whole text as one plain segment — no per-character splitting
    /// for audiences that get no highlights.</summary>
    public static IReadOnlyList<TextSegment> Of(string text, IReadOnlyList<HighlightSpan>? spans)
    {
        if (text.Length == 0)
        {
            return Array.Empty<TextSegment>();
        }
        if (spans is null || spans.Count == 0)
        {
            return new[] { new TextSegment(text, IsMarked: false) };
        }

        // Assumes spans are sorted and non-overlapping (query tokens are).
        var segments = new List<TextSegment>(spans.Count * 2 + 1);
        var cursor = 0;
        foreach (var span in spans)
        {
            // A span that starts before the cursor overlaps an earlier one, so it is skipped whole
            // rather than trimmed; later spans still get their chance.
            if (span.Start < cursor || span.End > text.Length || span.Length <= 0)
            {
                continue; // defensive: never emit overlapping/out-of-range slices
            }
            // Adjacent spans produce no empty plain segment between them.
            if (span.Start > cursor)
            {
                segments.Add(new TextSegment(text[cursor..span.Start], IsMarked: false));
            }
            segments.Add(new TextSegment(text.Substring(span.Start, span.Length), IsMarked: true));
            // End is taken as one past the last highlighted character, so text between spans
            // starts here. Example: spans (0,3) and (5,2) on "abcdefgh" give "abc", "de", "fg",
            // "h".
            cursor = span.End;
        }
        // Text after the last kept span, or the whole text when every span was skipped, stays
        // visible as plain.
        if (cursor < text.Length)
        {
            segments.Add(new TextSegment(text[cursor..], IsMarked: false));
        }
        return segments;
    }

    /// <summary>Join per-line spans with a separator, carrying the separator as a plain segment.</summary>
    public static IReadOnlyList<TextSegment> Join(
        IEnumerable<IReadOnlyList<TextSegment>> parts, string separator)
    {
        var result = new List<TextSegment>();
        foreach (var part in parts)
        {
            if (part.Count == 0)
            {
                continue;
            }
            // The separator is added only between two non-empty parts, so empty parts never cause
            // doubled or leading separators.
            if (result.Count > 0)
            {
                result.Add(new TextSegment(separator, IsMarked: false));
            }
            result.AddRange(part);
        }
        return result;
    }
}
