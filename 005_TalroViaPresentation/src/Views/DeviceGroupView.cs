using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Device-pick rows for a serial-managed line.
/// </summary>
[EditionFeature(Feature.SerialTracking)]
public sealed partial class DeviceGroupView : UserControl {
}
