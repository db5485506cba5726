using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The product editor's serial-bound device-facts section: sale price, minimum price, cost (with a separate
/// cost edit box), battery health, warranty end dates and the installed-on date, plus a general refusal notice.
/// </summary>
[EditionFeature(Feature.Retail)]
public sealed partial class DeviceFactsEditorView : UserControl
{
    public DeviceFactsEditorView()
    {
        // InitializeComponent loads the section's XAML layout, so it must run first; without it
        // the view shows nothing and named controls stay unset.
        InitializeComponent();
    }
}
