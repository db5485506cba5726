/*
 * Validates and wraps the identifier on which help articles resolve; For accepts only lowercase
 * ASCII letters, digits, hyphens and dots, and rejects anything else with an ArgumentException.
 */
namespace TalroVia.Application.Help;

public readonly record struct HelpArticleId(string Value)
{
    public static HelpArticleId For(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        foreach (var character in value)
        {
            // For example, "returns.refund-2" passes, while "Returns" fails on its first character
            // 'R'.
            var permitted = character is (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '.';
            if (!permitted)
            {
                throw new ArgumentException(
                    $"Help article id '{value}' contains '{character}', " +
                    "which is not permitted.",
                    nameof(value));
            }
        }
        return new HelpArticleId(value);
    }

    public override string ToString() => Value;
}

public sealed record HelpSection(
    string Heading,
    IReadOnlyList<string> Paragraphs);
