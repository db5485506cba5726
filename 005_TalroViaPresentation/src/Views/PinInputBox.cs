using Avalonia.Input;
using TalroVia.Core.Input;
using Enter = Avalonia.Input.Key;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The PIN cell. Text lands at the END, not at the caret; a paste replaces everything;
/// <c>Key.Escape</c> clears the cell; <c>Key.Back</c> deletes from the end; and the
/// caret-moving keys and Delete are consumed without effect - a PIN has only the end
/// that means anything.
/// </summary>
public sealed class PinInputBox : ValidatedTextBox
{
    protected override void OnTextInput(TextInputEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        var text = e.Text;

        // A multi-character input is a paste: selecting all first makes it replace the whole cell.
        if (text is { Length: > 1 })
            SelectAll();
        else
            CaretIndex = (Text ?? string.Empty).Length;

        base.OnTextInput(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        switch (e.Key)
        {
            // Only handled when there is text, so Escape on an empty cell still reaches the base
            // and any outer handler.
            case Enter.Escape when (Text ?? string.Empty).Length > 0:
                SetCurrentValue(TextProperty, string.Empty);
                e.Handled = true;
                break;

            case Enter.Left or Enter.Right or Enter.Home or Enter.End or Enter.Delete:
                e.Handled = true;
                break;

            case Enter.Back:
                // Deletes from the end, never from wherever the caret was left.
                ClearSelection();
                CaretIndex = (Text ?? string.Empty).Length;
                base.OnKeyDown(e);
                break;

            default:
                base.OnKeyDown(e);
                break;
        }
    }
}
