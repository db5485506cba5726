/*
 * Forwards page button clicks to the commission view model held in DataContext: back closes it,
 * and row buttons hand their row's view model to the pay or open actions.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed partial class CommissionPageView : UserControl
{
    public CommissionPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The as cast yields null for an unset or other-typed DataContext, so each handler then does
    /// nothing.
    /// </summary>
    private CommissionPageViewModel Model => DataContext as CommissionPageViewModel;

    private void OnBack(object sender, RoutedEventArgs e)
    {
        Model?.Close();
    }

    private void OnPayAfterLeaving(object sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (sender is Control { DataContext: CommissionPersonRowViewModel row })
        {
            model.PayAfterLeaving(row);
        }
    }

    private void OnOpenPerson(object sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (sender is Control { DataContext: CommissionPersonRowViewModel row })
        {
            // The returned task is discarded, so the handler returns at once without awaiting it
            // or seeing its failure.
            _ = model.OpenPersonAsync(row);
        }
    }
}
