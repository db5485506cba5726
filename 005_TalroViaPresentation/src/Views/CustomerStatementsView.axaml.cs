/*
 * Acts as a customer statements page: showings after the first queue OnShownAgain on the UI
 * thread, and PDF export gives the view model a callback that picks a file, writes the bytes and
 * returns where they went.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.CustomerStatementsOfAccount)]
public sealed partial class CustomerStatementsView : UserControl, Navigation.IPageViewLifecycle
{
    private readonly CustomerStatementsViewModel model;
    private bool started;

    public void OnPageShown(bool firstTime)
    {
        if (firstTime) return;
        // Background priority lets pending layout and input work finish before OnShownAgain runs.
        Dispatcher.UIThread.Post(OnShownAgain, DispatcherPriority.Background);
    }

    public void OnPageHidden() { }

    private Task SavePdfAsync() => model.SavePdfAsync(async (name, bytes, token) =>
    {
        // Without a top level or storage provider, the callback returns null, the same as when the
        // picker is cancelled.
        if (TopLevel.GetTopLevel(this) is not { StorageProvider: { } storage }) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = name,
            DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType(model.PdfLabel) { Patterns = ["*.pdf"] }],
        }).ConfigureAwait(true);
        if (file is null) return null;
        await using (var stream = await file.OpenWriteAsync().ConfigureAwait(true))
        {
            // Truncating first stops a shorter PDF from leaving old trailing bytes in an
            // overwritten file.
            if (stream.CanSeek) stream.SetLength(0);
            await stream.WriteAsync(bytes, token).ConfigureAwait(true);
        }
        // Falls back to the file name when the file has no local path.
        return file.TryGetLocalPath() ?? file.Name;
    });
}
