namespace TalroVia.Presentation.ViewModels;

/// <summary>Which shortcuts the guide lists: the counter's, or the current page's.</summary>
public enum ShortcutGuideScope
{
    /// <summary>
    /// Starts at one, so an unset zero names no scope.
    /// </summary>
    Counter = 1,
    Page = 2
}
