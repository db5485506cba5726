namespace TalroVia.Presentation.Navigation;

/// <summary>
/// This has the same shape as IPageLifecycle, but its Page-prefixed names let one type implement
/// both.
/// </summary>
public interface IPageViewLifecycle
{
    void OnPageShown(bool firstTime);

    void OnPageHidden();
}
