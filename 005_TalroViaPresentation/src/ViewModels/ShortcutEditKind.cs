namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Which row of the keyboard list a shortcut is, so the sheet names the right thing a
/// restore would put back. The numbers match the sheet's row fields one for one, so
/// <c>_rows[(int) kind]</c> is that row's field pair.
/// </summary>
/// <remarks>
/// Only these three, because restoring a key on a screen that is not reachable is what
/// the key map does as well, and a restore that can fail against a screen is rarer than
/// the offer being worth making.
/// </remarks>
public enum ShortcutEditKind
{
    /// <summary>
    /// The values index _rows directly. Keep them in step with the sheet's row fields.
    /// </summary>
    Command = 1,
    Method = 2,
    Fixed = 3
}
