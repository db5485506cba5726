/*
 * Builds the supplier editor control through a parameterless constructor that loads its markup
 * layout.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Suppliers;

public sealed partial class SupplierEditorPanel : UserControl
{
    public SupplierEditorPanel()
    {
        InitializeComponent();
    }
}
