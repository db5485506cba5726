using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One run of a sentence drawn with its own emphasis, so a figure or a name inside translated words can stand out
/// without the words being cut apart by hand.
/// </summary>
public sealed record EmphasisPart(string Text, EmphasisKind Kind)
{
    /// <summary>
    /// Splits <paramref name="sentence"/> around the first <paramref name="emphasised"/> it holds: the words before
    /// and after stay plain and the emphasised run takes <paramref name="kind"/>. A sentence that does not hold it
    /// stays one plain run.
    /// </summary>
    public static IReadOnlyList<EmphasisPart> Around(string sentence, string emphasised, EmphasisKind kind)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        int at = string.IsNullOrEmpty(emphasised) ? -1 : sentence.IndexOf(emphasised, StringComparison.Ordinal);
        if (at < 0)
            return [new EmphasisPart(sentence, EmphasisKind.Plain)];

        var parts = new List<EmphasisPart>(3);
        if (at > 0)
            parts.Add(new EmphasisPart(sentence[..at], EmphasisKind.Plain));
        parts.Add(new EmphasisPart(emphasised, kind));
        int after = at + emphasised.Length;
        if (after < sentence.Length)
            parts.Add(new EmphasisPart(sentence[after..], EmphasisKind.Plain));
        return parts;
    }
}
