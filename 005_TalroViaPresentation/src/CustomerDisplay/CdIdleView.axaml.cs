using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>The idle attract view: store logo or initials tile, the store
/// name in English and Urdu, and two idle lines.</summary>
[EditionFeature(Feature.CustomerTouchScreen)]
public sealed partial class CdIdleView : UserControl
{
    /// <summary>
    /// The constructor only loads the XAML; the data context comes from outside.
    /// </summary>
    public CdIdleView() => InitializeComponent();
}
