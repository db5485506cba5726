/*
 * A user control whose constructor only loads its markup through InitializeComponent.
 */
using Avalonia.Controls;
using TalroVia.Core.Input;


namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintControl : UserControl
{
    public BarcodeLabelsPrintControl()
    {
        InitializeComponent();
    }
}
