/*
 * A nested PinBox rule that caps input at a fixed digit count and passes acceptance and validation
 * to an inner rule, falling back to a DigitsRule when none is given.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A PIN entered as a fixed number of digits, as one control.
/// </summary>
public sealed partial class PinBox : TemplatedControl
{
    private sealed class PinDigitsRule : IInputRule
    {
        private readonly int _length;
        private readonly IInputRule _inner;

        public PinDigitsRule(IInputRule? inner, int length)
        {
            _length = length;
            _inner = inner ?? new DigitsRule(InputKind.Pin, MaximumLength);
        }

        public InputKind Kind => InputKind.Pin;
        public int MaxLength => _length;
        /// <summary>
        /// The length check runs first, so the inner rule never sees text longer than the PIN.
        /// </summary>
        public bool Accepts(string proposed) => proposed.Length <= _length && _inner.Accepts(proposed);

        public string SanitisePaste(string pasted)
        {
            var text = pasted.Trim();
            // Pastes are all-or-nothing: with length 4, " 1234 " gives "1234", while "123" or
            // "12a4" gives an empty string.
            return text.Length == _length && text.All(char.IsAsciiDigit) ? text : string.Empty;
        }

        public string Normalise(string text) => text;
        public InputVerdict Validate(string text) => _inner.Validate(text);
    }
}
