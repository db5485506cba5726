/*
 * Paginates a statement with StatementLayout and renders it to PDF bytes. Sharing writes that PDF
 * into a temp share folder under the document's file stem, then passes the path, phone and message
 * to the WhatsApp file hand-off and copies its flags into the result.
 */
using Avalonia;
using Avalonia.Controls;
using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Adapters.Hardware.Statement;
using TalroVia.Application.Customers;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>A statement written out as a PDF, and handed to WhatsApp as that file plus the text — the
/// same hand-off receipt pictures use.</summary>
[EditionFeature(Feature.CustomerStatements)]
internal sealed class StatementOutput : IStatementOutput
{
    private readonly IScheduler scheduler;
    /// <summary>
    /// Passed on to the hand-off without being called here, and it may yield null.
    /// </summary>
    private readonly Func<TopLevel?> topLevel;

    /// <summary>Kept and overwritten rather than swept: a file here is regenerated every time it is asked for.</summary>
    private readonly string shareFolder = Path.Combine(Path.GetTempPath(), "TalroVia", "share");

    public StatementOutput(IScheduler scheduler, Func<TopLevel?> topLevel)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(topLevel);

        this.scheduler = scheduler;
        this.topLevel = topLevel;
    }

    public byte[] Pdf(StatementDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return PdfInvoiceRenderer.Render(StatementLayout.Paginate(document)).Payload;
    }

    public async Task<StatementShareResult> ShareAsync(StatementDocument document, string phone, string message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(phone);
        ArgumentNullException.ThrowIfNull(message);

        string path;
        try
        {
            Directory.CreateDirectory(shareFolder);
            // A second share with the same file stem overwrites the earlier file.
            path = Path.Combine(shareFolder, document.FileStem + ".pdf");
            await File.WriteAllBytesAsync(path, Pdf(document), cancellationToken).ConfigureAwait(true);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException and not OperationCanceledException)
        {
            return new StatementShareResult(false, string.Empty, false, false, false);
        }

        var handOff = await WhatsAppFileHandOff.SendAsync(topLevel, scheduler, path, phone, message, cancellationToken).ConfigureAwait(true);
        // Only the file name is reported, not the temp path.
        return new StatementShareResult(true, Path.GetFileName(path), handOff.AppOpened, handOff.OnClipboard, handOff.Pasted);
    }
}
