using System;

namespace TalroVia.Core.Input;

    /// <summary>
    /// A name: tidied as it is taken in, held to the same single-line shape as
    /// any other text, and refused at its longest length rather than cut short
    /// of it, and with the first letter of each word set as a capital.
    /// </summary>
    /// <description>
    /// <para>
    /// Built over <see cref="TextRule"/> with
    /// <see cref="TextTidy.Collapse"/>; the words are capitalised by
    /// <see cref="NameCasing"/> when the name is normalised.
    /// </para>
    /// <para>
    /// A name is held to 120 characters.
    /// </para>
    /// </description>
public sealed class NameRule : IInputRule
{
    public const int MaximumLength = 120;
    private readonly TextRule _text;

    /// <summary>
    /// Builds the rule.
    /// </summary>
    /// <param name="kind">
    /// <see cref="InputKind.PersonName"/>, <see cref="InputKind.BusinessName"/>,
    /// <see cref="InputKind.ProductName"/> or
    /// <see cref="InputKind.PlaceName"/>, so that a product cannot be refused with
    /// a message about a person.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="kind"/> is not a name kind.
    /// </exception>
    public NameRule(InputKind kind)
    {
        // Any other kind is refused, so verdict messages for this rule always name a name.
        if (kind is not InputKind.PersonName and not InputKind.ProductName
            and not InputKind.PlaceName and not InputKind.BusinessName)
        {
            throw new ArgumentOutOfRangeException(
                nameof(kind), kind, "A name rule is for a person, business, product or place name.");
        }

        // Capitalising is turned off in TextRule so that NameCasing, which knows about connectors,
        // alone decides the casing.
        _text = new TextRule(kind, MaximumLength, capitalise: false, tidy: TextTidy.Collapse);
    }

    /// <inheritdoc />
    public InputKind Kind => _text.Kind;

    /// <inheritdoc />
    public int MaxLength => _text.MaxLength;

    /// <summary>Whether entered names have their words capitalised.</summary>
    public bool CapitalisesWords => true;

    /// <inheritdoc />
    public bool Accepts(string proposed) => _text.Accepts(proposed);

    /// <inheritdoc />
    public string SanitisePaste(string pasted) => _text.SanitisePaste(pasted);

    /// <inheritdoc />
    public string Normalise(string text) => NameCasing.Apply(_text.Normalise(text));

    /// <inheritdoc />
    public InputVerdict Validate(string text) => _text.Validate(text);
}
