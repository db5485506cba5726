/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

[EditionFeature(Feature.Cdisplay)]
public sealed partial class CdShopBlock : UserControl
{
    public CdShopBlock()
    {
        InitializeComponent();
    }
}
