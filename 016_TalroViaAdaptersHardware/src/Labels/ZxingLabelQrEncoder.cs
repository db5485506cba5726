using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using ZXing;
using ZXing.QrCode.Internal;

namespace TalroVia.Adapters.Hardware.Labels;

/// <summary>
/// The label QR encoder over ZXing.Net: error correction M, the smallest version from 5 to 10 that
/// holds the value, so every label code prints at a size a phone reads from a shelf edge.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed class ZxingLabelQrEncoder : ILabelQrEncoder
{
    private const int SmallestVersion = 5;
    private const int LargestVersion = 10;

    /// <inheritdoc />
    public QrMatrix Encode(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        for (var version = SmallestVersion; version <= LargestVersion; version++)
        {
            var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.QR_VERSION, version } };
            // Anything beyond ASCII travels as UTF-8 bytes.
            if (value.Any(character => character >= 128))
            {
                hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
            }

            QRCode code;
            try
            {
                code = Encoder.encode(value, ErrorCorrectionLevel.M, hints);
            }
            catch (WriterException)
            {
                // Too long for this version; the next one up has more room.
                continue;
            }

            var matrix = code.Matrix;
            var cells = new bool[matrix.Width * matrix.Height];
            for (var row = 0; row < matrix.Height; row++)
            {
                for (var column = 0; column < matrix.Width; column++)
                {
                    cells[(row * matrix.Width) + column] = matrix[column, row] == 1;
                }
            }

            return new QrMatrix(matrix.Width, code.Version.VersionNumber, cells);
        }

        throw new InvalidOperationException("The value is longer than a version 10 QR code carries.");
    }
}
