using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The running background picture import as a status-bar chip — live progress while it works, a tone while
/// it pauses. Read from <see cref="IProductPictureImportMonitor"/>: that keeps presentation off the driver
/// layer, and the chip still describes the import after its window is closed.
/// </summary>
[EditionFeature(Feature.InterchangeSpreadsheets)]
public sealed class PictureImportChipSource(IProductPictureImportMonitor monitor, ILocaliser localiser, Func<bool> open) : IStatusChipSource
{
    /// <summary>The key the shell slots this chip under.</summary>
    public const string ChipKey = "picture-import";

    private readonly IProductPictureImportMonitor monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
    private readonly ILocaliser localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
    private readonly Func<bool> open = open ?? throw new ArgumentNullException(nameof(open));

    public string Key => ChipKey;

    /// <inheritdoc />
    /// <remarks>
    /// <see cref="ActivateAsync"/> only ever reopens the window — nothing is stopped or kicked off that
    /// right-clicking the chip could need backing out of — so it is always safe to offer.
    /// </remarks>
    public bool CanActivate => true;

    public StatusChipReading Read()
    {
        // The snapshot is read once so visibility, text, tone and spinner all describe the same
        // moment of the import.
        PictureImportSnapshot snapshot = monitor.Current;
        if (!snapshot.IsActive)
        {
            // An idle or finished import hides the chip rather than showing a stale count.
            return StatusChipReading.Hidden;
        }

        // Counts use the invariant culture so the localised template alone decides how the numbers
        // read.
        Dictionary<string, string> arguments = new(StringComparer.Ordinal)
        {
            ["percent"] = snapshot.PercentText,
            ["done"] = snapshot.Done.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["total"] = snapshot.Total.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // A paused run keeps the chip visible but swaps its text and tone, and stops the spinner.
        bool paused = snapshot.Status == PictureImportStatus.Paused;

        return new StatusChipReading(
            Visible: true,
            Glyph: Symbol.Image,
            Text: localiser.Text(paused ? ProductPicturesImportStringKeys.ChipPaused : ProductPicturesImportStringKeys.ChipText, arguments),
            Tooltip: localiser.Text(ProductPicturesImportStringKeys.ChipTip, arguments),
            Tone: paused ? StatusChipTone.Neutral : StatusChipTone.Warning,
            Spinning: snapshot.Status == PictureImportStatus.Running);
    }

    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The result of open is ignored; activation completes whether or not a window was shown.
        open();
        return Task.CompletedTask;
    }
}
