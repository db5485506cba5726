/*
 * Avalonia user control, tagged with the PerItemReprice edition feature, whose layout comes from
 * its paired markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(TalroVia.Core.Editions.Feature.PerItemReprice)]
public sealed partial class CustomerOpeningBalanceSection : UserControl
{
    /// <summary>
    /// InitializeComponent loads the markup; its named controls exist only after this call.
    /// </summary>
    public CustomerOpeningBalanceSection() => InitializeComponent();
}
