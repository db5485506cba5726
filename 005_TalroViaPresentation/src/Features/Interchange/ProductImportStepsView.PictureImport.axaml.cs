using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// Multi-step walkthrough UI for the product picture import. Step headers,
/// decision cards, run results and the final review are laid out in the
/// accompanying AXAML and bound to <see cref="PictureImportStepsViewModel"/>.
///
/// Edition gating: the view declares <see cref="EditionFeatureAttribute"/>,
/// so it is only offered where that edition feature is unlocked.
/// </summary>
[EditionFeature(Feature.ArticleImporter)]
public sealed partial class ProductImportStepsView : UserControl
{
    public ProductImportStepsView()
    {
        // Builds this view's controls and bindings from the matching AXAML, whose x:Class names
        // this type; without this call the view shows nothing.
        AvaloniaXamlLoader.Load(this);
    }
}
