using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// One entry of a design editor pick list: the words it shows and the number it stands for (a text
/// size, a code value or a name mode, as an integer).
/// </summary>
/// <param name="Title">The words the list shows.</param>
/// <param name="Value">The setting's value.</param>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record DesignChoice(string Title, int Value)
{
    /// <inheritdoc />
    public override string ToString() => Title;
}
