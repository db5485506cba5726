namespace TalroVia.Presentation.Navigation;

/// <summary>
/// This has the same shape as IPageLifecycle, but its Page-prefixed names let one type implement
/// both.
/// </summary>
public interface IPageViewLifecycle
{
    void OnPageShown(bool firstTime);

    void OnPageHidden();

    /// <summary>The page's own menu entry chosen again while the page is shown; by default nothing changes.</summary>
    void OnPageChosenAgain() { }
}
