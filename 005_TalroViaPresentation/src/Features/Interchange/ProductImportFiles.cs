/*
 * Opens a single-file chooser filtered to xlsx, csv or any file and passes the pick to the flow
 * model. The model receives the file name, the containing folder when a local path exists, and a
 * reader it can call later. The reader loads at most 10 MiB plus one byte. PlatformFiles adapts
 * saving to RecordFiles, labelling the file type by format.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

// The one place the product-import feature opens a file chooser and reads
// from disk — the same Avalonia storage-provider calls the export flow makes
// in RecordFiles, access stays read-only.
[EditionFeature(Feature.Interchange)]
internal static class ProductImportFiles
{
    /// <summary>
    /// Bytes requested per read.
    /// </summary>
    private const int BlockSize = 81920;

    internal static async Task ChooseAsync(Control owner, ProductImportFlowViewModel model)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(model);

        // Without a top-level window there is no storage provider, so nothing happens.
        if (TopLevel.GetTopLevel(owner) is not { } top)
        {
            return;
        }

        IReadOnlyList<IStorageFile> picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = model.Words.LandingChoose,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(model.Words.FormatXlsx) { Patterns = ["*.xlsx"] },
                new FilePickerFileType(model.Words.FormatCsv) { Patterns = ["*.csv"] },
                FilePickerFileTypes.All,
            ],
        });

        // A cancelled chooser returns an empty list, and the model is left untouched.
        if (picked.Count == 0)
        {
            return;
        }

        IStorageFile file = picked[0];

        // Folder stays null when the storage item has no local path.
        string? path = file.TryGetLocalPath();
        string? folder = path is null ? null : Path.GetDirectoryName(path);

        // Reading is deferred: the file is opened only when the model invokes the delegate.
        await model.ChooseFileAsync(file.Name, () => ReadAsync(file), folder);
    }

    private static async Task<byte[]> ReadAsync(IStorageFile file)
    {
        await using Stream stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        // One byte past 10,485,760 lets a caller see the file went over the cap without reading
        // the rest of it.
        long limit = 10L * 1024 * 1024 + 1;
        byte[] block = new byte[BlockSize];

        while (buffer.Length < limit)
        {
            // Caps the last read so the buffer never passes the limit: with 10,485,760 bytes held,
            // only 1 more is asked for.
            int want = (int)Math.Min(block.Length, limit - buffer.Length);
            int read = await stream.ReadAsync(block.AsMemory(0, want));

            if (read == 0)
            {
                break;
            }

            buffer.Write(block, 0, read);
        }

        return buffer.ToArray();
    }

    internal sealed class PlatformFiles : TalroVia.Presentation.Setup.IImportExportFiles
    {
        private readonly Control owner;

        private readonly ProductImportWords words;

        internal PlatformFiles(Control owner, ProductImportWords words)
        {
            this.owner = owner;
            this.words = words;
        }

        public Task<bool> SaveAsync(
            TalroVia.Application.Interchange.TableExportFormat format,
            string suggestedStem,
            byte[] bytes,
            CancellationToken cancellationToken)
        {
            // Any format other than Csv gets the xlsx label.
            return RecordFiles.SaveAsync(
                owner,
                format,
                suggestedStem,
                format == TalroVia.Application.Interchange.TableExportFormat.Csv ? words.FormatCsv : words.FormatXlsx,
                bytes,
                cancellationToken);
        }
    }
}
