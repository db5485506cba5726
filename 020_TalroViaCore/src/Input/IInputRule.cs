namespace TalroVia.Core.Input;

/// <summary>
/// One place's rule on keystrokes, paste, display and blur: whether a typed
/// character belongs, what paste leaves in, how display groups, and whether
/// what is held is a value.
/// </summary>
/// <remarks>
/// A control attaches a rule and its contract is exactly this interface.
/// A change that does not already hold is refused whole; the one exception
/// is <see cref="SanitisePaste"/>, a sanitisation of text the cashier
/// pasted.
/// </remarks>
public interface IInputRule
{
    InputKind Kind { get; }

    /// <summary>
    /// Longest accepted text, in characters -- one cap for keystrokes, paste
    /// and blur alike.
    /// </summary>
    int MaxLength { get; }

    /// <summary>
    /// Whether the control's text would become <paramref name="proposed"/>
    /// after this change: the current value with a keystroke applied, or a
    /// pasted insertion.
    /// </summary>
    bool Accepts(string proposed);

    /// <summary>
    /// Pasted text reduced to what this place holds. Strictly a sanitiser:
    /// it never completes or reformats.
    /// </summary>
    string SanitisePaste(string pasted);

    /// <summary>
    /// The stored form of the text -- what a blur leaves behind and a save
    /// holds. It may tidy surrounding whitespace but never invents a value.
    /// </summary>
    string Normalise(string text);

    /// <summary>
    /// Whether the held text is an acceptable value, and if not, why.
    /// </summary>
    InputVerdict Validate(string text);

    /// <summary>
    /// Whether the words presenting the result are capitalised if they start
    /// a sentence.
    /// </summary>
    bool CapitalisesWords => false;

    /// <summary>
    /// Whether the display rewrite belongs on the field while it is being
    /// edited.
    /// </summary>
    bool GroupsLive => false;

    /// <summary>
    /// The rewritten text for <paramref name="text"/> with the caret at
    /// <paramref name="caret"/>, grouped and aligned.
    /// </summary>
    RegroupedText Regroup(string text, int caret) => new(text, caret);

    /// <summary>
    /// Whether a character the cashier typed is one of this rule's own
    /// grouping separators.
    /// </summary>
    bool IsGrouping(char c) => false;

    /// <summary>
    /// Whether the rule evaluates arithmetic the cashier types -- additions,
    /// subtractions, multiplications, divisions and per-cents.
    /// </summary>
    bool EvaluatesExpressions => false;

    /// <summary>
    /// Whether the held text is an expression rather than a value.
    /// </summary>
    bool HoldsExpression(string text) => false;
}
