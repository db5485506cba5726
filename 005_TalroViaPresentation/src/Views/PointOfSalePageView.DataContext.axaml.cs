/*
 * Keeps the view subscribed to change notifications from its current point-of-sale view model,
 * dropping the previous one, then refills the view.
 */
using Avalonia.Controls;
using TalroVia.Presentation.Setup;
using System;

namespace TalroVia.Presentation.Views;

public sealed partial class PointOfSalePageView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first stops a replaced model from still calling OnModelChanged.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
        }
        // A data context of any other type yields null, leaving nothing subscribed.
        watched = DataContext as PointOfSalePageViewModel;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
        }
        Fill();
    }
}
