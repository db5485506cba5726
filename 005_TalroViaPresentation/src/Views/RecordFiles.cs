using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalroVia.Application.Interchange;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Write a produced record file to where the user chose, offering only the format asked.
/// Cancelling the dialog is the whole of that case and writes nothing.
/// </summary>
internal static class RecordFiles
{
    internal static async Task<bool> SaveAsync(Control owner,
        TableExportFormat format,
        string stem,
        string formatName,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        // No top level means the control is not attached to a window, so no dialog can be shown.
        var top = TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return false;
        }

        // Any format other than Pdf or Xlsx is saved as csv.
        var extension = format == TableExportFormat.Pdf ? "pdf"
            : format == TableExportFormat.Xlsx ? "xlsx"
            : "csv";

        // A single file type is offered, so the user cannot pick another format in the dialog.
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"{stem}.{extension}",
            DefaultExtension = extension,
            FileTypeChoices =
            [
                new FilePickerFileType(formatName) { Patterns = ["*." + extension] },
            ],
        }).ConfigureAwait(true);

        // Null means the dialog was cancelled; false then reports that nothing was written.
        if (file is null)
        {
            return false;
        }

        await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
        // Truncation drops any longer earlier content when overwriting an existing file; a stream
        // that cannot seek is written as it is.
        if (stream.CanSeek)
        {
            stream.SetLength(0);
        }

        // Cancellation applies only to the write; the picker and opening the stream ignore the
        // token.
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Ask where to write only now that the artefact is real: the dialog no longer stands
    /// open over a progress dialog while a record render or read runs.
    /// </summary>
    internal static async Task<string?> SaveProducedAsync(Control owner,
        TableExportFormat format,
        string stem,
        string formatName,
        Func<CancellationToken, Task<byte[]?>> produce,
        CancellationToken cancellationToken)
    {
        var top = TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return null;
        }

        var extension = format == TableExportFormat.Pdf ? "pdf"
            : format == TableExportFormat.Xlsx ? "xlsx"
            : "csv";

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"{stem}.{extension}",
            DefaultExtension = extension,
            FileTypeChoices =
            [
                new FilePickerFileType(formatName) { Patterns = ["*." + extension] },
            ],
        }).ConfigureAwait(true);

        if (file is null)
        {
            return null;
        }

        // Runs only after a location is chosen, so a cancelled dialog never starts the work.
        var bytes = await produce(cancellationToken).ConfigureAwait(true);
        // A null result from the producer aborts without opening the file, so the chosen file is
        // not touched.
        if (bytes is null)
        {
            return null;
        }

        await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
        if (stream.CanSeek)
        {
            stream.SetLength(0);
        }

        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        // Falls back to the file name where the storage has no local path.
        return file.TryGetLocalPath() ?? file.Name;
    }

    /// <summary>
    /// Ask where to keep a supplier document, then open it so the print/print-to-PDF step
    /// produces what was asked for via the operating system, right where the file now lives.
    /// The print click is the intent; this moves nothing at the document's own path.
    /// </summary>
    internal static async Task<bool> SaveAndOpenPdfAsync(
        Control owner,
        string stem,
        string formatName,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        var top = TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return false;
        }

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"{stem}.pdf",
            DefaultExtension = "pdf",
            FileTypeChoices =
            [
                new FilePickerFileType(formatName) { Patterns = ["*.pdf"] },
            ],
        }).ConfigureAwait(true);

        if (file is null)
        {
            return false;
        }

        // The stream is closed before the file is launched, so the viewer sees the whole document.
        await using (var stream = await file.OpenWriteAsync().ConfigureAwait(true))
        {
            if (stream.CanSeek)
            {
                stream.SetLength(0);
            }

            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        }

        // The return value ignores whether launching succeeded; true means only that the file was
        // written.
        await top.Launcher.LaunchFileAsync(file).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Write a produced document to a fresh per-launch location and hand it to the
    /// operating system's viewer. Guarantees a real PDF exists on disk and, where the
    /// platform reports success, that the default application opened it; headless or
    /// storage-restricted hosts may return false while the file itself is on disk.
    /// </summary>
    internal static async Task<bool> OpenPdfAsync(Control owner, byte[] pdf, string fileName)
    {
        var top = TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return false;
        }

        // A fresh folder per call keeps two documents with the same file name from overwriting
        // each other.
        var folder = Path.Combine(
            Path.GetTempPath(), "TalroVia", "documents", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        // GetFileName strips any directory part, so the file name cannot place the document
        // outside the new folder.
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        await File.WriteAllBytesAsync(path, pdf).ConfigureAwait(true);

        var file = await top.StorageProvider.TryGetFileFromPathAsync(path).ConfigureAwait(true);
        // False covers both a path the storage provider cannot resolve and a launch the platform
        // reports as failed; the file stays on disk either way.
        return file is not null && await top.Launcher.LaunchFileAsync(file).ConfigureAwait(true);
    }
}
