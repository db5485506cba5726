using TalroVia.Core.Input;
using TalroVia.Core.Localisation;

namespace TalroVia.Domain.Customers;

/// <summary>
/// The customer list's <b>national identifier</b> input rule, composed from a document
/// recipe (<see cref="NationalIdPreset"/>).
/// </summary>
/// <remarks>
/// The sanitiser's lane, hyphen tolerance and refusal are the recipe's own; this rule only
/// forwards to them.
/// </remarks>
public sealed class CnicRule : IInputRule
{
    private readonly NationalIdRule _rule;

    /// <param name="preset">
    /// The document recipe to compose from; a null argument takes the Pakistani recipe
    /// (<see cref="NationalIdPreset.Pakistan"/>).
    /// </param>
    public CnicRule(NationalIdPreset? preset = null)
    {
        // The recipe is fixed at construction; a rule built with no argument stays on the
        // Pakistani recipe even after the shop's recipe changes.
        _rule = new NationalIdRule(preset ?? NationalIdPreset.Pakistan);
    }

    /// <summary>The recipe the governing field is composed from.</summary>
    public NationalIdPreset Preset => _rule.Preset;

    /// <inheritdoc />
    public InputKind Kind => _rule.Kind;

    /// <inheritdoc />
    public int MaxLength => _rule.MaxLength;

    /// <inheritdoc />
    public bool Accepts(string proposed) => _rule.Accepts(proposed);

    /// <inheritdoc />
    public string SanitisePaste(string pasted) => _rule.SanitisePaste(pasted);

    /// <inheritdoc />
    public string Normalise(string text) => _rule.Normalise(text);

    /// <inheritdoc />
    public InputVerdict Validate(string text) => _rule.Validate(text);
}
