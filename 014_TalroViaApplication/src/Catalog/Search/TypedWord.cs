using System;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// One typed query word, pre-derived once per search for the highlight pass.
/// </summary>
internal sealed class TypedWord
{
    private TypedWord(string text, bool exactOnly, TypedWord[]? parts)
    {
        Text = text;
        ExactOnly = exactOnly;
        Parts = parts;
        IsLatinOnly = WordText.IsLatinOnly(text.AsSpan());
        // Non-Latin words keep a zero typo budget, no inside matching and no plural forms.
        if (!IsLatinOnly)
        {
            return;
        }
        // Up to four letters allow no typo; up to eight, one; longer words, two.
        // Three letters or more may match inside a Latin word.
        CanInside = text.Length >= 3;
        TypoBudget = text.Length switch
        {
            <= 4 => 0,
            <= 8 => 1,
            _ => 2,
        };
        // Four letters or more, so "bus" keeps its s; "glass" ends in "ss" and is never trimmed.
        // "boxes" gives WithoutS "boxe" and WithoutEs "box".
        if (text.Length >= 4 && text[^1] == 's' && text[^2] != 's')
        {
            // A plural 's' (but not 'ss') may be dropped, and so may an 'es'.
            WithoutS = text[..^1];
            if (text[^2] == 'e')
            {
                WithoutEs = text[..^2];
            }
        }
    }

    internal string Text { get; }

    internal bool ExactOnly { get; }

    internal TypedWord[]? Parts { get; }

    internal bool IsLatinOnly { get; }

    internal bool CanInside { get; }

    internal int TypoBudget { get; }

    internal string? WithoutS { get; }

    internal string? WithoutEs { get; }

    internal static TypedWord Create(string text, bool exactOnly = false, TypedWord[]? parts = null)
        => new(text, exactOnly, parts);
}
