using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Adapters.Hardware.Queue;

/// <summary>
/// The <see cref="IReceiptSpooler"/> over the durable print queue: resolves the printer, renders the
/// document in that printer's language (ESC/POS, a label language, or a PDF when there is no printer
/// or the run is an A4 sheet) and stores the finished bytes as a queued <see cref="PrintJob"/>.
/// Nothing is sent here; <see cref="PrintQueueWorker"/> delivers the queue.
/// </summary>
public sealed class ReceiptSpooler : IReceiptSpooler
{
    private readonly IPrintJobStore jobs;
    private readonly IIdGenerator ids;
    private readonly Func<PrinterConfiguration?> printer;

    public ReceiptSpooler(IPrintJobStore jobs, IIdGenerator ids, Func<PrinterConfiguration?> printer)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(printer);
        this.jobs = jobs;
        this.ids = ids;
        this.printer = printer;
    }

    /// <summary>
    /// Where a document goes as a PDF when no active printer is configured, or when it is an A4
    /// sheet run. Empty means such a document is queued under the fallback name alone.
    /// </summary>
    public string FallbackFolder { get; init; } = string.Empty;

    /// <inheritdoc />
    public PrintTicket Enqueue(ReceiptDocument document, bool openDrawer)
    {
        ArgumentNullException.ThrowIfNull(document);
        var target = printer();

        // No active printer, or a sheet of labels for an office printer: the document becomes a PDF.
        if (target is not { IsActive: true } || document.IsSheetRun)
        {
            var pdf = document.IsSheetRun && LabelRendering.TryRenderSheet(document) is { } sheet
                ? sheet
                : PdfReceiptRenderer.Render(document, target?.Profile ?? PrinterProfile.ForWidth(PaperWidth.Mm80));
            return Store(document, PrintTargetKind.PdfFile, FallbackFolder, pdf, drawerKicked: false,
                fileName: Path.Combine(FallbackFolder, document.BusinessNumber + ".pdf"));
        }

        var profile = target.Profile;
        var kick = openDrawer && profile.DrawerAttached;
        // A label run on a label printer speaks its label language; everything else is ESC/POS.
        var rendered = document.IsLabelRun && profile.Language is not PrinterLanguage.EscPos
                       && LabelRendering.TryRender(document, profile) is { } label
            ? label
            : EscPosRenderer.Render(document, profile, kick);
        return Store(document, target.Target, target.Name, rendered, kick && profile.Language == PrinterLanguage.EscPos, string.Empty);
    }

    /// <inheritdoc />
    public PrintTicket? EnqueueDrawerKick(Guid documentUid, string businessNumber)
    {
        ArgumentNullException.ThrowIfNull(businessNumber);
        // Only an active ESC/POS printer with a drawer wired to it can open one.
        if (printer() is not { IsActive: true } target || !target.Profile.DrawerAttached
            || target.Profile.Language != PrinterLanguage.EscPos)
        {
            return null;
        }

        var job = new PrintJob(ids.NewId(), documentUid, businessNumber, target.Target, target.Name,
            EscPosRenderer.DrawerKick(target.Profile.DrawerKickPulseMilliseconds));
        jobs.Enqueue(job);
        return new PrintTicket(job.Uid, job.Target, job.TargetName, 0, DrawerKicked: true);
    }

    private PrintTicket Store(ReceiptDocument document, PrintTargetKind target, string targetName, RenderedDocument rendered,
        bool drawerKicked, string fileName)
    {
        var job = new PrintJob(ids.NewId(), document.DocumentUid, document.BusinessNumber, target, targetName, rendered.Payload);
        jobs.Enqueue(job);
        return new PrintTicket(job.Uid, target, targetName, rendered.UnrepresentableCharacters, drawerKicked, fileName);
    }
}
