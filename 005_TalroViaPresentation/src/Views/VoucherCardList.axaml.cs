/*
 * Voucher card list that loads its markup on construction and takes its look from ItemsControl's
 * theme.
 */
using Avalonia;
using Avalonia.Controls;

using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Voucher)]
public sealed partial class VoucherCardList: ItemsControl
{
    public VoucherCardList()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Otherwise Avalonia would seek a theme keyed to this subclass.
    /// </summary>
    protected override global::System.Type StyleKeyOverride => typeof(ItemsControl);
}
