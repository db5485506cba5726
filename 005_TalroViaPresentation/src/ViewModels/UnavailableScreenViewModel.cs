using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using System;
namespace TalroVia.Presentation.ViewModels;
/// <summary>
/// The placeholder page for a screen that has not been built yet.
/// </summary>
/// <remarks>
/// The shell navigates to a destination the moment the operator picks it, so
/// the screens that arrive in later builds still need somewhere to go. This
/// stands in for them: the screen's name and a note that it is not built yet,
/// in the operator's own language.
/// </remarks>
public sealed class UnavailableScreenViewModel : LocalisedViewModel
{
    private readonly ILocaliser _localiser;
    private readonly ResourceKey _heading;
    /// <summary>
    /// Create the unavailable-screen model.
    /// </summary>
    public UnavailableScreenViewModel(ILocaliser localiser,
        NavigationDestination destination)
    {
        // The localiser is kept for later re-resolves, so a null one is refused here rather than
        // failing on the first language change.
        ArgumentNullException.ThrowIfNull(localiser);
        _localiser = localiser;
        _heading = NavigationGenerator.LabelFor(destination);
        Destination = destination;
        // Both texts start empty so they are never null before Resolve fills them in the
        // operator's language.
        Title = string.Empty;
        Message = string.Empty;
        Resolve();
    }
    /// <summary>
    /// The destination the operator opened that has no screen yet.
    /// </summary>
    public NavigationDestination Destination { get; }
    /// <summary>
    /// The screen's own name — the heading of the page.
    /// </summary>
    public string Title { get; private set; }
    /// <summary>
    /// The explanation: the screen is not built yet.
    /// </summary>
    public string Message { get; private set; }
    /// <inheritdoc />
    protected override void Resolve()
    {
        // Read again on every Resolve, so a language change rewrites the heading and the note
        // without rebuilding the page.
        Title = _localiser.Text(_heading);
        Message = _localiser.Text(StringKeys.ScreenNotBuilt);
    }
}
