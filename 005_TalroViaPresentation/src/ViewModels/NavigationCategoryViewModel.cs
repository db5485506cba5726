/*
 * Turns a navigation category into a tile item and two lists of child items, visible and hidden,
 * all built with the same localiser. Each item resolves its own localised text when it is
 * constructed, so the category's own Resolve has nothing to do.
 */
using System.Collections.Generic;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

public sealed class NavigationCategoryViewModel : LocalisedViewModel
{
    public NavigationCategoryViewModel(ILocaliser localiser, NavigationCategory category)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(category);

        Tile = new NavigationItemViewModel(localiser, category.Entry);
        Children = [.. category.Children.Select(child => new NavigationItemViewModel(localiser, child))];
        HiddenChildren = [.. category.Hidden.Select(child => new NavigationItemViewModel(localiser, child))];
        Resolve();
    }

    public IReadOnlyList<NavigationItemViewModel> HiddenChildren { get; }

    public NavigationItemViewModel Tile { get; }

    public IReadOnlyList<NavigationItemViewModel> Children { get; }

    public bool IsGroupHead => NavigationGenerator.IsGroupHead(Destination);

    public NavigationDestination Destination => Tile.Destination;

    /// <summary>
    /// Counts only the visible children. A category whose children are all hidden reports false.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    protected override void Resolve()
    {
        // The localised values live on the entries themselves.
    }
}
