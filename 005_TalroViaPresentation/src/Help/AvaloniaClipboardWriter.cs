/*
 * Copies text to the clipboard of the top-level window that the supplied delegate returns, and
 * reports the outcome as a bool instead of throwing.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace TalroVia.Presentation.Help;

public sealed class AvaloniaClipboardWriter : IClipboardWriter
{

    private readonly Func<TopLevel?> _topLevel;

    public AvaloniaClipboardWriter(Func<TopLevel?> topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        _topLevel = topLevel;
    }

    public async Task<bool> WriteAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The delegate is read on every call, so if there is no window or no clipboard the write
        // returns false.
        var clipboard = _topLevel()?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        try
        {
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {

            return false;
        }
    }
}
