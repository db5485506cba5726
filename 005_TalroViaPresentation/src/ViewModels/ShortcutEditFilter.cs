namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Which part of the keyboard list the sheet shows. The numbers are the segmented
/// control's indices and nothing else reads them — move this and the list blanks.
/// </summary>
/// <remarks>
/// All first, because the owner who opens a sheet to look up a shortcut is the most
/// common visit and would otherwise land on a screen with nothing in it.
/// </remarks>
public enum ShortcutEditFilter
{
    /// <summary>
    /// All is zero, so a freshly opened sheet shows every shortcut.
    /// </summary>
    All = 0,
    Changed = 1,
    Off = 2
}
