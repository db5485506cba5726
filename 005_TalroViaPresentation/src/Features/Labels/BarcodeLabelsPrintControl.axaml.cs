using Avalonia.Controls;
using TalroVia.Core.Barcodes;
using TalroVia.Core.Input;
using TalroVia.Presentation.Shared.Brand;


namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintControl : UserControl
{
    public BarcodeLabelsPrintControl()
    {
        InitializeComponent();
    }
}
