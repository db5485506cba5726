using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalroVia.Application.PurchaseDocuments;

namespace TalroVia.Composition;

/// <summary>
/// The Avalonia implementation of the purchase-document file seam. Saving writes the PDF bytes
/// under the purchases folder in the user's documents; opening and revealing go through the
/// platform launcher; sharing saves the file, opens a WhatsApp chat with the message and
/// reveals the folder that holds the saved file.
/// </summary>
internal sealed class PurchaseDocumentFiles : IPurchaseDocumentFiles
{
    private readonly Func<TopLevel?> topLevel;
    private readonly Func<string> folder;

    /// <summary>
    /// The topLevel delegate is read on every call rather than once, so a window that appears or
    /// closes later is seen; the folder delegate defaults to the documents path below and is
    /// resolved per save.
    /// </summary>
    public PurchaseDocumentFiles(Func<TopLevel?> topLevel, Func<string>? folder = null)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        this.topLevel = topLevel;
        folder ??= DefaultFolder;
        this.folder = folder;
    }

    /// <summary>
    /// The result for a document that could not be saved.
    /// </summary>
    private static PurchaseDocumentFileResult Failed { get; } = new(false, string.Empty, string.Empty, false, string.Empty);

    public async Task<PurchaseDocumentFileResult> SaveAsync(PurchasePdfResult document, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!document.IsRendered)
        {
            return Failed;
        }

        try
        {
            // The folder is resolved and created on every save, so a folder deleted between saves
            // is recreated; CreateDirectory does nothing when it already exists.
            var directory = folder();
            Directory.CreateDirectory(directory);
            // An existing file with the same stem is overwritten, so saving the same document
            // twice leaves one file.
            var path = Path.Combine(directory, document.FileStem + ".pdf");
            await File.WriteAllBytesAsync(path, document.Pdf, cancellationToken).ConfigureAwait(true);
            return new PurchaseDocumentFileResult(true, Path.GetFileName(path), directory, false, path);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return Failed;
        }
    }

    public async Task<bool> OpenAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            var top = topLevel();
            if (top is null)
            {
                return false;
            }

            // The path must be absolute, since the Uri constructor throws on a relative one; that
            // throw lands in the catch below and yields false.
            var file = await top.StorageProvider.TryGetFileFromPathAsync(new Uri(path, UriKind.Absolute)).ConfigureAwait(true);
            // False covers both a path the storage provider cannot resolve and a launcher that
            // declines the file.
            return file is not null
                && await top.Launcher.LaunchFileAsync(file).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return false;
        }
    }

    public async Task<PurchaseDocumentFileResult> ShareAsync(
        PurchasePdfResult document,
        string phone,
        string message,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(phone);
        ArgumentNullException.ThrowIfNull(message);
        // Sharing saves first and stops on a failed save, so no chat opens for a file that is not
        // on disk.
        var saved = await SaveAsync(document, cancellationToken).ConfigureAwait(true);
        if (!saved.Saved)
        {
            return saved;
        }

        // A phone that yields a WhatsApp chat opens at that chat; otherwise the chooser opens
        // with the message.
        var appOpened = TalroVia.Presentation.Help.SupportLink.TryWhatsAppUris(phone, out _, out _)
            ? await WhatsAppHandOff.OpenAsync(topLevel, phone, message).ConfigureAwait(true)
            : await WhatsAppHandOff.OpenChooserAsync(topLevel, message).ConfigureAwait(true);
        // The folder is revealed whichever WhatsApp route was taken and whether or not it opened,
        // so the user can attach the file by hand.
        await RevealAsync(saved.Folder).ConfigureAwait(true);
        // Only AppOpened changes; the saved name, folder and path are kept for the caller.
        return saved with { AppOpened = appOpened };
    }

    private static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TalroVia",
        "Purchases");

    private async Task RevealAsync(string directory)
    {
        try
        {
            var top = topLevel();
            var folder = top is null
                ? null
                : await top.StorageProvider.TryGetFolderFromPathAsync(new Uri(directory, UriKind.Absolute)).ConfigureAwait(true);
            if (folder is not null)
            {
                // The null check above means top is set whenever a folder was found.
                await top!.Launcher.LaunchFileAsync(folder).ConfigureAwait(true);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The saved file is on disk; invoking the folder is a convenience.
        }
    }
}
