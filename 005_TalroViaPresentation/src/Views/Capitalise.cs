using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Opts a <see cref="Avalonia.Controls.TextBox"/> into capitalising the first letter of every word
/// as it is keyed. Off by default.
///
/// <para>A <see cref="TextInputEventArgs"/> handler on the tunnelling route rather than a change to
/// <see cref="Avalonia.Controls.TextBox"/> itself, so every box that does not ask for this keeps
/// the control's own input handling. The rule sees the text already in the box around
/// <see cref="TextBox.SelectionStart"/>, not just the characters being typed. A
/// <see cref="ValidatedTextBox"/> is left alone.</para>
///
/// <para>Pasting is taken over: the clipboard's text is raised as a single
/// <see cref="TextInputEventArgs"/>, so it goes through the same handler as typing. A box that does
/// not accept returns gets the clipboard's text with its line breaks turned into spaces.</para>
/// </summary>
public static class Capitalise
{
    /// <summary>
    /// Registered with TextBox as its host, so only text boxes carry it.
    /// </summary>
    public static readonly AttachedProperty<bool> WordsProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Words", typeof(Capitalise));

    static Capitalise()
    {
        // Detaching first keeps a box from getting the handlers twice, and also covers turning
        // it back off.
        WordsProperty.Changed.AddClassHandler<TextBox>((box, change) =>
        {
            box.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
            box.RemoveHandler(TextBox.PastingFromClipboardEvent, OnPasting);

            if (change.NewValue is bool words && words)
            {
                box.AddHandler(
                    InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
                box.AddHandler(
                    TextBox.PastingFromClipboardEvent, OnPasting, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
        });
    }

    /// <summary>
    /// A null box reads as off instead of throwing, unlike SetWords.
    /// </summary>
    public static bool GetWords(TextBox box) => box is not null && box.GetValue(WordsProperty);

    public static void SetWords(TextBox box, bool value)
    {
        ArgumentNullException.ThrowIfNull(box);

        box.SetValue(WordsProperty, value);
    }

    /// <summary>
    /// Capitalises a string that is about to be placed in <paramref name="box"/> at the current
    /// selection, word by word, with <see cref="WordCapitalisation.Apply"/>, using the box's own
    /// neighbouring text for the word boundary at either end.
    /// </summary>
    public static string Typed(TextBox box, string typed)
    {
        ArgumentNullException.ThrowIfNull(box);
        ArgumentNullException.ThrowIfNull(typed);

        var body = box.Text ?? string.Empty;

        // The selection can run backwards, so it is ordered here and clamped to the current text.
        // For example, text "ab" with start 5 and end 1 gives 1 and 2.
        var start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, body.Length);
        var end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, body.Length);

        // The rule is applied to the text as it would read once the selection is replaced, so the
        // characters before and after affect the result.
        var result = WordCapitalisation.Apply(
            body[..start] + typed + body[end..], start, typed.Length);

        // Only the span standing in for the selection is returned; the rest of the box is left as
        // it is.
        return result[start..(start + typed.Length)];
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is not TextBox box || box is ValidatedTextBox || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // On the tunnelling route this runs before the box inserts the text, so the rewritten text
        // is what goes in.
        e.Text = Typed(box, e.Text);
    }

    private static async void OnPasting(object? sender, RoutedEventArgs e)
    {
        // Read-only boxes and ValidatedTextBox are not marked handled, so their own paste still
        // runs.
        if (sender is not TextBox box || box.IsReadOnly || box is ValidatedTextBox)
        {
            return;
        }

        // Handled so the box's own paste does not also run; its newline handling is repeated
        // below.
        e.Handled = true;

        var clipboard = TopLevel.GetTopLevel(box)?.Clipboard;
        // Without a clipboard the paste is dropped, because the event is already handled.
        if (clipboard is null)
        {
            return;
        }

        string text;
        try
        {
            // Anything after this await runs after routing has finished, which is why Handled is
            // set above it.
            text = await clipboard.TryGetTextAsync() ?? string.Empty;
        }
        catch (InvalidOperationException)
        {
            // A clipboard read that fails with this exception drops the paste.
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Raised as text input, so the paste is capitalised the same way as typing.
        var pasted = box.AcceptsReturn ? text : text.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ').Replace('\r', ' ');

        // Line breaks are replaced with "\r\n" first, so "a\r\nb" becomes "a b" rather than two
        // spaces. Raised on the box itself, the text passes through OnTextInput and is capitalised
        // there.
        box.RaiseEvent(new TextInputEventArgs
        {
            RoutedEvent = InputElement.TextInputEvent,
            Text = pasted,
        });
    }
}
