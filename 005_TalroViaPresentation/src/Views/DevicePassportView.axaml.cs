/*
 * Avalonia user control tagged for the Serialization edition feature; its layout comes from
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Serialization)]
public sealed partial class DevicePassportView : UserControl
{
    public DevicePassportView()
    {
        // Loads the markup-declared child controls into this control.
        InitializeComponent();
    }
}
