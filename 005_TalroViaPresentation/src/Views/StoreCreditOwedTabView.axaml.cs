using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Customers with positive store-credit balance.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public sealed partial class StoreCreditOwedTabView : UserControl
{
    /// <summary>
    /// Layout and bindings live in the XAML; the DataContext must be a StoreCreditOwedViewModel for
    /// compiled bindings.
    /// </summary>
    public StoreCreditOwedTabView()
        => InitializeComponent();
}
