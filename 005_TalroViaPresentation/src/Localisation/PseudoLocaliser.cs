using System;
using System.Buffers;
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Stretches and wraps another localiser's text so a truncated string is VISIBLE during
/// development.
///
/// The wrapping brackets are the whole point. Without them, a string that fits on screen is
/// indistinguishable from one that has been silently truncated on the right. With them, any
/// clipped edge is obvious at a glance, and so is a string that never went through the
/// localiser at all, because it arrives without brackets. The padding is non-breaking spaces
/// placed after the text, inside the closing bracket.
///
/// This is a wrapper around any other <see cref="ILocaliser"/>: every text it returns,
/// plain or plural, is expanded the same way.
/// </summary>
public sealed class PseudoLocaliser : ILocaliser
{
    /// <summary>
    /// The default expansion: 40% of the text's length is added as padding.
    /// </summary>
    public const double MinimumExpansion = 0.40;

    /// <summary>
    /// Every text comes from the wrapped localiser; this class only changes how it looks.
    /// </summary>
    private readonly ILocaliser _inner;
    private readonly double _expansion;
    /// <summary>
    /// Forces right-to-left layout so mirroring can be checked with a left-to-right language.
    /// </summary>
    private readonly bool _forceRightToLeft;

    public PseudoLocaliser(ILocaliser inner, double expansion = MinimumExpansion, bool forceRightToLeft = false)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // A zero expansion still brackets the text with no padding; a negative one is refused
        // here.
        ArgumentOutOfRangeException.ThrowIfNegative(expansion);
        _inner = inner;
        _expansion = expansion;
        _forceRightToLeft = forceRightToLeft;
    }

    public LanguageTag Language
    {
        get { return _inner.Language; }
    }

    public bool IsRightToLeft
    {
        // Only ever adds right-to-left; it never turns off what the wrapped language needs.
        get { return _forceRightToLeft || _inner.IsRightToLeft; }
    }

    public string Text(ResourceKey key)
    {
        return Expand(_inner.Text(key));
    }

    public string Text(ResourceKey key, IReadOnlyDictionary<string, string> arguments)
    {
        return Expand(_inner.Text(key, arguments));
    }

    public string Plural(ResourceKey key, int count, IReadOnlyDictionary<string, string> arguments = null)
    {
        return Expand(_inner.Plural(key, count, arguments));
    }

    /// <summary>
    /// Wraps and stretches <paramref name="text"/>. An empty string stays empty, so a
    /// caller that checks <c>string.IsNullOrEmpty</c> to decide whether to show anything
    /// at all behaves exactly as it would without the wrapper.
    /// </summary>
    public string Expand(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Returning early keeps an empty text free of brackets.
        if (text.Length == 0)
        {
            return text;
        }

        // Rounded up, so any non-empty text at a positive expansion gets padding: 5 characters at
        // 0.40 gives 2.
        int padding = (int)Math.Ceiling(text.Length * _expansion);
        // Two extra characters for the brackets; "Save" becomes eight characters: bracket, four
        // letters, two spaces, bracket.
        return string.Create(text.Length + padding + 2, (text, padding), (span, state) =>
        {
            span[0] = '\u27E6'; // ⟦
            // Starts at 1, just after the opening bracket.
            state.text.AsSpan().CopyTo(span.Slice(1));
            // The padding follows the text, up to the closing bracket.
            span.Slice(1 + state.text.Length).Fill('\u00A0');
            span[span.Length - 1] = '\u27E7'; // ⟧
        });
    }
}
