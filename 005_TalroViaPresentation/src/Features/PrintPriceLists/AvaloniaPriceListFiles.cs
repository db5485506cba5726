using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>
/// Saves printed price lists through the window's save dialog and opens them with the system's
/// viewer. Cancelling the dialog writes nothing.
/// </summary>
[EditionFeature(Feature.PrintPriceLists)]
public sealed class AvaloniaPriceListFiles : IPriceListFiles
{
    private const string Extension = "pdf";

    private readonly Func<Window?> owner;

    /// <param name="owner">The window the dialog opens over; null while there is none.</param>
    public AvaloniaPriceListFiles(Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        this.owner = owner;
    }

    /// <inheritdoc />
    public async Task<SavedPriceListFile?> SaveAsync(string suggestedName, string fileTypeName, byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Without a window no dialog can be shown, which reads as backing out.
        if (owner() is not { } window)
        {
            return null;
        }

        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"{suggestedName}.{Extension}",
            DefaultExtension = Extension,
            FileTypeChoices = [new FilePickerFileType(fileTypeName) { Patterns = ["*." + Extension] }],
        }).ConfigureAwait(true);
        if (file is null)
        {
            return null;
        }

        await using (var stream = await file.OpenWriteAsync().ConfigureAwait(true))
        {
            // An overwritten longer file keeps none of its old tail.
            if (stream.CanSeek)
            {
                stream.SetLength(0);
            }

            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(true);
        }

        string path = file.TryGetLocalPath() ?? string.Empty;
        string folder = path.Length > 0 ? System.IO.Path.GetDirectoryName(path) ?? string.Empty : string.Empty;
        return new SavedPriceListFile(file.Name, folder, path);
    }

    /// <inheritdoc />
    public async Task<bool> OpenAsync(SavedPriceListFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Path.Length == 0 || owner() is not { } window)
        {
            return false;
        }

        return await window.Launcher.LaunchFileInfoAsync(new FileInfo(file.Path)).ConfigureAwait(true);
    }
}
