/*
 * Code-behind for a card that forwards each button click to the PictureRunViewModel in its
 * DataContext, and does nothing when the DataContext is null or another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.Interchange)]
public sealed partial class PictureRunCard : UserControl
{
    public PictureRunCard() => InitializeComponent();

    /// <summary>
    /// Re-read on every access, so each handler acts on the current DataContext.
    /// </summary>
    private PictureRunViewModel? Model => DataContext as PictureRunViewModel;

    private void OnPause(object sender, RoutedEventArgs e) => Model?.Pause();

    private void OnContinue(object sender, RoutedEventArgs e) => Model?.ContinueRun();

    private void OnStop(object sender, RoutedEventArgs e) => Model?.Stop();

    private void OnSeeProducts(object sender, RoutedEventArgs e) => Model?.SeeProducts();

    private void OnDismiss(object sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnSaveList(object sender, RoutedEventArgs e)
    {
        // Read once, so the null check and the call use the same instance.
        var model = Model;
        if (model is not null)
        {
            ImportStepsView.Observe(model.SaveListAsync());
        }
    }
}
