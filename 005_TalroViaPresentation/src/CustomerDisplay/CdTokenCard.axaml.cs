/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

[EditionFeature(Feature.AppearanceThemes)]
public sealed partial class CdTokenCard : UserControl
{
    public CdTokenCard()
    {
        // Builds the XAML-defined content; without it the control stays empty.
        InitializeComponent();
    }
}
