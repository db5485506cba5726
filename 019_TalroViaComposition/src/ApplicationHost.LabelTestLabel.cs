using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// The dots per inch a rendered label is composed for: the lowest of this
    /// device's active label printers, else 203.
    /// </summary>
    public int LabelDotsPerInch()
    {
        // Only active printers with label-width paper count, and the lowest resolution wins so
        // that no printer gets a label with more detail than it can show; with none, 203 is used.
        return this.Printers.ForDevice(this.DeviceOrdinal)
            .Where(printer => printer.IsActive && printer.Profile.Width == PaperWidth.LabelRoll)
            .Select(printer => printer.Profile.DotsPerInch)
            .DefaultIfEmpty(203)
            .Min();
    }

    /// <summary>The Work With Labels print operation the run print bar submits its one press to.</summary>
    public PrintLabelsOperation PrintLabels { get; private set; } = default!;

    /// <summary>
    /// The test label: a real Product rendered as a designed label, composed off the calling thread.
    /// The stock's own first Product — the first the listing holds — else this run's sample product
    /// (<see cref="ReadLabelPreviewSample"/>); <see langword="null"/> when no design fits it.
    /// </summary>
    public Task<LabelRunComposition?> ComposeLabelTestLabelAsync(int dotsPerInch, CancellationToken cancellationToken)
    {
        return Task.Run<LabelRunComposition?>(() =>
        {
            var previews = this.ReadLabelPreviewProducts();
            // The first product in the listing is used when there is one; only otherwise is the
            // sample read.
            LabelPreviewProduct preview = previews.Count > 0
                ? previews[0]
                : this.ReadLabelPreviewSample();
            var factory = this.NewLabelRunRequestFactory();
            var design = factory.Designs.For(preview.Subject.Product);
            // A product no design fits gives null rather than a label.
            if (design is null)
            {
                return null;
            }
            // A fresh id per call, so each test label is its own composition at one copy.
            return this.NewDesignedLabelComposer().Compose(
                this.Ids.NewId(),
                [new DesignedLabelRequest(preview.Subject, design, 1, false)],
                LabelRunOutput.Roll(dotsPerInch));
        }, cancellationToken);
    }
}
