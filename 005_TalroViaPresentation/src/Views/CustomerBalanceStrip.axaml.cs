/*
 * Credit-feature Avalonia control whose constructor just loads its XAML layout.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Credit)]
public sealed partial class CustomerBalanceStrip : UserControl
{
    public CustomerBalanceStrip()
    {
        InitializeComponent();
    }
}
