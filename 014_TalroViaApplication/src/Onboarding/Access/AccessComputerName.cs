using TalroVia.Core.Input;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The Computer Name as a local administrator types it: tidied, trimmed and
/// bounded by one rule.
/// </summary>
public static class AccessComputerName
{
    /// <summary>The longest Computer Name accepted.</summary>
    public const int MaxLength = 60;

    /// <summary>
    /// The typed value, tidied by <see cref="Rule"/>, or <c>null</c> for an
    /// absent or empty one.
    /// </summary>
    public static string? Normalise(string? typed)
    {
        // A null entry skips the rule entirely, so the rule never has to handle null.
        if (typed is null) return null;

        // Pasted text is sanitised before it is normalised.
        var normalised = Rule.Normalise(Rule.SanitisePaste(typed));

        // A name that tidies down to nothing counts as absent, the same as null, rather than as an
        // empty string.
        return normalised.Length is 0 ? null : normalised;
    }

    /// <summary>
    /// The predicate the UI consults: an empty name, or one the rule accepts.
    /// </summary>
    public static bool IsAcceptable(string? typed)
    {
        var normalised = Normalise(typed);

        // An absent name passes, so the rule only ever judges a non-empty tidied value.
        return normalised is null || Rule.Accepts(normalised);
    }

    /// <summary>
    /// The input rule the Computer Name is tidied and checked against.
    /// </summary>
    public static IInputRule Rule { get; } = new TextRule(
        InputKind.OperatingSystemName,
        MaxLength,
        allowsAccent: false,
        tidy: TextTidy.Safe);
}
