using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace TalroVia.Core.Numbering;

/// <summary>
/// The prefix or suffix of a numbering series as parsed from its text: literal text
/// with <see cref="NumberingToken"/> pieces written in braces, <c>INV-{BR}-{YY}{MM}-</c>.
/// </summary>
public sealed class NumberingTemplate
{
    private static readonly (string Text, NumberingToken Token)[] Tokens =
    [
        ("{BR}", NumberingToken.BranchCode),
        ("{RG}", NumberingToken.RegisterCode),
        ("{YY}", NumberingToken.Year),
        ("{MM}", NumberingToken.Month),
        ("{DD}", NumberingToken.Day),
    ];

    // Each piece is either literal text or a token, in the order they were written.
    private readonly IReadOnlyList<(string? Literal, NumberingToken Token)> pieces;
    private readonly string text;

    private NumberingTemplate(string text, IReadOnlyList<(string? Literal, NumberingToken Token)> pieces)
    {
        this.text = text;
        this.pieces = pieces;
    }

    /// <summary>
    /// Parses a prefix or suffix. An empty text is an empty template; a brace that opens no known
    /// token, or a closing brace with no token before it, is refused.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out NumberingTemplate? template)
    {
        template = null;
        if (text is null)
        {
            return false;
        }

        var pieces = new List<(string? Literal, NumberingToken Token)>();
        var literal = new StringBuilder();
        var at = 0;
        while (at < text.Length)
        {
            var c = text[at];
            if (c == '}')
            {
                return false;
            }

            if (c != '{')
            {
                literal.Append(c);
                at++;
                continue;
            }

            var match = Tokens.FirstOrDefault(candidate => string.CompareOrdinal(text, at, candidate.Text, 0, candidate.Text.Length) == 0);
            if (match.Text is null)
            {
                return false;
            }

            if (literal.Length > 0)
            {
                pieces.Add((literal.ToString(), default));
                literal.Clear();
            }

            pieces.Add((null, match.Token));
            at += match.Text.Length;
        }

        if (literal.Length > 0)
        {
            pieces.Add((literal.ToString(), default));
        }

        template = new NumberingTemplate(text, pieces);
        return true;
    }

    /// <summary>Whether the template contains <paramref name="token"/>.</summary>
    public bool Uses(NumberingToken token) => pieces.Any(piece => piece.Literal is null && piece.Token == token);

    /// <summary>The template with every token replaced for the given scope and business day.</summary>
    internal string Render(NumberingSeriesScope scope, DateOnly businessDay)
    {
        var rendered = new StringBuilder();
        foreach (var (literal, token) in pieces)
        {
            rendered.Append(literal ?? token switch
            {
                NumberingToken.BranchCode => scope.BranchCode,
                NumberingToken.RegisterCode => scope.RegisterCode ?? string.Empty,
                NumberingToken.Year => (businessDay.Year % 100).ToString("D2", CultureInfo.InvariantCulture),
                NumberingToken.Month => businessDay.Month.ToString("D2", CultureInfo.InvariantCulture),
                _ => businessDay.Day.ToString("D2", CultureInfo.InvariantCulture),
            });
        }

        return rendered.ToString();
    }

    /// <summary>The text the template was parsed from.</summary>
    public override string ToString() => text;
}
