using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The modules of an encoded QR code.
/// This is a value, not a picture: the preview and the printer both draw it.
/// </summary>
/// <param name="Size">The width and height of the square, in its own modules.</param>
/// <param name="Version">The QR version the encoder chose.</param>
/// <param name="Cells">
/// The square's modules, row by row from the top left, <see langword="true"/> where a module is printed.
/// </param>
[EditionFeature(Feature.LabelPrinting)]
public sealed record QrMatrix(int Size, int Version, IReadOnlyList<bool> Cells)
{
    /// <summary>Is the module at <paramref name="row"/>, <paramref name="column"/> printed?</summary>
    public bool this[int row, int column] => this.Cells[row * this.Size + column];
}
