/*
 * Show and hide callbacks; the flag passed to OnShown separates the first showing from later ones.
 */
namespace TalroVia.Presentation.Navigation;

public interface IPageLifecycle
{
    void OnShown(bool firstTime);

    void OnHidden();
}
