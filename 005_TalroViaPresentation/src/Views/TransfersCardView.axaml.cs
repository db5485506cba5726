/*
 * Shows the transfers card. One constructor binds a given view model, and the other leaves
 * DataContext to be inherited or set later.
 */
using System;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Transfers card: transfers on the road and the routes between locations.</summary>
[EditionFeature(Feature.Transfers)]
public sealed partial class TransfersCardView : UserControl
{
    public TransfersCardView(TransfersCardViewModel viewModel)
    {
        // Fails before the markup loads, so a card is never built with a null model.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    public TransfersCardView()
    {
        InitializeComponent();
    }
}
