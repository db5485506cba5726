using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// <c>PictureMatchCard.axaml</c> exposes nothing public, so the shell's
/// <c>AvaloniaXamlIlRuntimeCompilationBuilder&lt;TalroVia.Presentation&gt;</c> — run in the desktop, coverage
/// and seed methods — cannot compile it; the same split as <see cref="TalroVia.Presentation.Views.Dialog"/>.
/// </summary>
[EditionFeature(Feature.InterchangeSpreadsheets)]
public sealed partial class PictureMatchCard : UserControl
{
    public PictureMatchCard()
    {
        // The axaml carries its own DataType of PictureRunViewModel, so any other DataContext
        // leaves the card's bindings empty.
        InitializeComponent();
    }
}
