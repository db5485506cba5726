using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>Builds the dark-module grid of a QR code's versions 5-10, so a label can carry a number too long for one-dimensional symbologies.</summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelQrEncoder
{
    /// <summary>
    /// The module grid for the value, in byte mode. Rows are produced top to bottom, as the printed
    /// label sits on the paper.
    /// </summary>
    /// <exception cref="InvalidOperationException">The value is longer than version 10 carries.</exception>
    QrMatrix Encode(string value);
}
