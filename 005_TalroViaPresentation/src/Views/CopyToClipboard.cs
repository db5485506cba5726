using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace TalroVia.Presentation.Views;

/// <summary>Puts text on the clipboard of the window a control sits in.</summary>
public static class CopyToClipboard
{
    /// <summary>
    /// Writes <paramref name="text"/> to the clipboard of <paramref name="owner"/>'s window; false when the control is in
    /// no window, the window has no clipboard, or the platform refuses the write.
    /// </summary>
    public static async Task<bool> WriteAsync(Visual owner, string text)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (TopLevel.GetTopLevel(owner)?.Clipboard is not { } clipboard)
            return false;
        try
        {
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
