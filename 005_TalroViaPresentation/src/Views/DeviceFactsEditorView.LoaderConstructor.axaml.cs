/*
 * Partial user control that fills itself from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;



namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Serials)]
public sealed partial class DeviceFactsEditorView : UserControl
{
    public DeviceFactsEditorView()
    {
        // Without this call the control stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
