/*
 * Avalonia user control for the salesperson commission tab, marked by the EditionFeature attribute
 * as tied to that edition feature.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed partial class StaffCommissionTabView : UserControl
{
    public StaffCommissionTabView()
    {
        // Loads the control's AXAML layout, so named child controls exist only after this call.
        InitializeComponent();
    }
}
