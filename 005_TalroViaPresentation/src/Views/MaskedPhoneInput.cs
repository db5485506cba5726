using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Core.Input;
using Enter = Avalonia.Input.Key;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The masked phone number field. The logic behind it is Core's
/// <see cref="MobileNumberEntry"/> and this view only speaks for it: typing and
/// backspace edit the number, never the caret position inside the mask.
/// </summary>
public sealed class MaskedPhoneInput : ValidatedTextBox
{
    public static readonly StyledProperty<MobileNumberPattern> PatternProperty =
        AvaloniaProperty.Register<MaskedPhoneInput, MobileNumberPattern>(
            nameof(Pattern), MobileNumberPattern.Pakistan);

    private MobileNumberEntry _entry = new(MobileNumberPattern.Pakistan);

    private bool _writing;

    public MobileNumberPattern Pattern
    {
        get => GetValue(PatternProperty);
        set => SetValue(PatternProperty, value);
    }

    /// <summary>
    /// Types into the number rather than at the end of whatever the mask displays.
    /// </summary>
    protected override void OnTextInput(TextInputEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Handled before any early return, so the base TextBox never inserts text into the mask
        // itself.
        e.Handled = true;

        var text = e.Text;

        if (text is not { Length: > 0 } || IsReadOnly)
            return;

        // Overtyping the whole text - click-drag or Ctrl+A - clears the number and
        // starts it again.
        if (IsWhollySelected())
            _entry.Clear();

        // More than one character is treated as a paste and folded as a whole; a single character
        // is typed.
        if (text.Length > 1)
            _entry.Paste(InputText.FoldDigits(text));
        else
            _entry.Type(InputText.FoldDigit(text[0]));

        Show();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        switch (e.Key)
        {
            // Read-only fields fall through to the default branch and the base TextBox.
            case Enter.Back when !IsReadOnly:
                if (IsWhollySelected())
                    _entry.Clear();
                else
                    _entry.Backspace();
                Show();
                e.Handled = true;
                break;

            // Caret moves and forward deletes are swallowed: the mask has no caret
            // position inside the number to act on.
            case Enter.Left or Enter.Right or Enter.Home or Enter.End or Enter.Delete:
                e.Handled = true;
                break;

            default:
                base.OnKeyDown(e);
                break;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == PatternProperty)
        {
            // A new pattern builds a fresh entry and reloads the current text, so the number
            // survives under the new mask.
            _entry = new MobileNumberEntry(Pattern);
            _entry.Load(Text ?? string.Empty);
        }
        else if (change.Property == TextBox.TextProperty && !_writing)
            _entry.Load(Text ?? string.Empty);
    }

    /// <summary>
    /// Selection ends can run either way, hence the absolute difference; an empty field never
    /// counts as wholly selected.
    /// </summary>
    private bool IsWhollySelected() =>
        (Text ?? string.Empty).Length is var length && length > 0 && Math.Abs(SelectionEnd - SelectionStart) == length;

    /// <remarks>
    /// <see cref="_writing"/> because this write comes back through
    /// <see cref="OnPropertyChanged"/>, where it must not be loaded into the entry again.
    /// </remarks>
    private void Show()
    {
        _writing = true;
        try { SetCurrentValue(TextBox.TextProperty, _entry.Shown); }
        finally { _writing = false; }

        // The caret sits after the last shown character, since edits only ever act on the end of
        // the number.
        ClearSelection();
        CaretIndex = _entry.Shown.Length;
    }
}
