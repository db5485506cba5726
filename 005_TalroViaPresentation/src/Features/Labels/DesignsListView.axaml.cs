/*
 * Code-behind for a grid of design cards: OnMore opens the sender's card menu, and each menu item
 * closes that card's menu and then hands the page model and the card to one page-model call. Both
 * come from DataContext, so a handler does nothing when either is missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

// Designs list grid. Routes tile menu actions to the page view model.
[EditionFeature(Feature.LabelDesigner)]
public sealed partial class DesignsListView : UserControl
{
    public DesignsListView() => InitializeComponent();

    private DesignsPageViewModel? Model => DataContext as DesignsPageViewModel;

    /// <summary>Focus lands on the selected card, else the first, else the New button.</summary>
    public void FocusDefault()
    {
        // When the focus call returns false, the New button takes focus instead.
        if (!DesignsFocus.Items(Cards))
        {
            NewButton.Focus(NavigationMethod.Unspecified);
        }
    }

    /// <summary>
    /// The returned task is not awaited, so the handler returns at once.
    /// </summary>
    private void OnNewDesign(object? sender, RoutedEventArgs e) => Model?.BeginNewDesignAsync();

    private void OnMore(object? sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card) card.IsMenuOpen = true;
    }

    private void OnMenuEdit(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.EditAsync(c));
    private void OnMenuDuplicate(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.DuplicateAsync(c));
    private void OnMenuRename(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.BeginRename(c));
    private void OnMenuMakeDefault(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.MakeDefaultAsync(c));
    private void OnMenuCategories(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.BeginCategories(c));
    private void OnMenuArchive(object? sender, RoutedEventArgs e) => Act(sender, static (m, c) => m.BeginArchive(c));

    // Close MY popup first, then act.
    private void Act(object? sender, System.Action<DesignsPageViewModel, DesignCardViewModel> action)
    {
        if (Model is not { } model || CardOf(sender) is not { } card) return;
        // Closing before the action runs means the menu is already shut even if the action throws.
        card.IsMenuOpen = false;
        action(model, card);
    }

    /// <summary>
    /// Yields null when the sender is not a Control or its DataContext is not a card.
    /// </summary>
    private static DesignCardViewModel? CardOf(object? sender) => (sender as Control)?.DataContext as DesignCardViewModel;
}
