using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Batches;

/// <summary>The Add-Item guard's blocked-state modal, shown when a fresh reading of the current line resolved
/// <b>Expired</b>. The cashier either removes the item or sells the chosen lot anyway, recording an override
/// reason for that decision.</summary>
[EditionFeature(Feature.BatchTracking)]
public sealed partial class ExpiredItemModal : ModalSurface
{
    public ExpiredItemModal() => InitializeComponent();

    private SalesViewModel? Screen => DataContext as SalesViewModel;

    private void OnExpiredSoldAnyway(object? sender, RoutedEventArgs e)
    {
        SalesViewModel? screen = Screen;
        // The index comes from the view model and may not point into BatchChoices, for example -1
        // when nothing is selected. An out-of-range index does nothing rather than throwing.
        if (screen is null || screen.SelectedBatchIndex < 0 || screen.SelectedBatchIndex >= screen.BatchChoices.Count)
        {
            return;
        }

        screen.ChooseBatch(screen.BatchChoices[screen.SelectedBatchIndex].Uid);
    }

    /// <summary>
    /// Removing reuses the Escape path, so clicking the button matches the keycap hint shown beside
    /// it.
    /// </summary>
    private void OnExpiredRemoved(object? sender, RoutedEventArgs e) => Screen?.Escape();
}
