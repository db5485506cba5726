/*
 * Credit-feature Avalonia control whose constructor only builds the UI declared in its XAML
 * markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Credit)]
public sealed partial class CustomerCreditBlockedSwitch : UserControl
{
    public CustomerCreditBlockedSwitch()
    {
        InitializeComponent();
    }
}
