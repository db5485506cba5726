using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

[EditionFeature(Feature.Inventory)]
public sealed partial class BulkCreatePurchaseCard : UserControl
{
    public BulkCreatePurchaseCard()
    {
        InitializeComponent();
    }

    /// <summary>Puts the keyboard in the supplier picker, which hands it to its text box.</summary>
    public void FocusSupplier() => SupplierPicker.Focus();

    /// <summary>
    /// Raised by the supplier picker's action entry; the picker's current search text goes along so
    /// the new supplier can start from it.
    /// </summary>
    private void OnNewSupplier(object? sender, EventArgs e)
    {
        // Does nothing until a BulkCreatePurchaseCardViewModel is the DataContext.
        if (DataContext is BulkCreatePurchaseCardViewModel vm)
            vm.RequestAddSupplier((sender as Views.PickerBox)?.ActionQuery);
    }
}
