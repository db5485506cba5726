/*
 * Gives the editor control a parameterless constructor that builds its layout from the paired XAML
 * markup.
 */
using Avalonia.Controls;

using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.DeviceInventory)]
public sealed partial class DeviceFactsEditorView : UserControl
{
    /// <summary>
    /// Without InitializeComponent the markup is never loaded and the control shows nothing.
    /// </summary>
    public DeviceFactsEditorView() => InitializeComponent();
}
