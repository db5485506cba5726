namespace TalroVia.Presentation.Help;

/// <summary>
/// Puts text on this computer's clipboard.
/// </summary>
public interface IClipboardWriter
{
    /// <summary>Copies <paramref name="text"/>; false when there is no clipboard to copy to.</summary>
    Task<bool> WriteAsync(string text);
}
