using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Back-code of the customer-statements screen: forwards the control's key
/// gestures to the ViewModel, and handles the two things a statement needs
/// that the ViewModel must not know about — the window's "save PDF" dialog
/// and the page lifecycle.
/// </summary>
[EditionFeature(Feature.CustomerStatements)]
public sealed partial class CustomerStatementsView : UserControl, IPageViewLifecycle
{
    private readonly CustomerStatementsViewModel model;
    private bool started;

    /// <summary>Focuses the picker when the page is shown again.</summary>
    public void OnPageShown(bool firstTime)
    {
        if (firstTime)
        {
            return;
        }

        // Posted at Background priority so the focus change runs after the page has been shown and
        // laid out. It is skipped if the user has already put focus somewhere inside the control.
        Dispatcher.UIThread.Post(() =>
                                 {
                                     if (!IsKeyboardFocusWithin)
                                     {
                                         CustomerPicker.Focus();
                                     }
                                 },
                                 DispatcherPriority.Background);
    }

    public void OnPageHidden()
    {
    }

    /// <summary>
    /// Enter shows the statement, from any focusable part of the control
    /// except the buttons — whose own Click already carries the command, so
    /// handling Enter there would run it twice.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter that another handler has already handled is left alone.
        if (e.Handled || e.Key != Key.Enter || e.Source is Button)
        {
            return;
        }

        // A key handler can't await, so the task is discarded and the key is marked handled at
        // once.
        _ = model.ShowStatementAsync();

        e.Handled = true;
    }

    /// <summary>
    /// The PDF destination comes from the window — only the window owns a
    /// storage provider. Returns the saved path or whichever name the picker
    /// gave, which is all the status line needs.
    /// </summary>
    private Task SavePdfAsync() => model.SavePdfAsync(async (name, bytes, token) =>
                                                      {
                                                          // A control not attached to a window has no storage
                                                          // provider, so nothing is saved.
                                                          if (TopLevel.GetTopLevel(this) is not { } window)
                                                          {
                                                              return null;
                                                          }

                                                          IStorageProvider provider = window.StorageProvider;

                                                          FilePickerSaveOptions options = new()
                                                          {
                                                              SuggestedFileName = name,
                                                              DefaultExtension = "pdf",
                                                              FileTypeChoices = [new FilePickerFileType(model.PdfLabel)
                                                                                 {
                                                                                     Patterns = ["*.pdf"]
                                                                                 }]
                                                          };

                                                          // ConfigureAwait(true) keeps the rest of the save on
                                                          // the UI thread.
                                                          IStorageFile? file = await provider.SaveFilePickerAsync(options)
                                                                                             .ConfigureAwait(true);

                                                          // Null means the user cancelled the picker.
                                                          if (file is null)
                                                          {
                                                              return null;
                                                          }

                                                          await using System.IO.Stream stream = await file.OpenWriteAsync()
                                                              .ConfigureAwait(true);

                                                          // Clear the existing file first, or a new PDF
                                                          // shorter than the old one would leave the old
                                                          // file's trailing bytes behind. A non-seekable
                                                          // stream can't be truncated this way and is written
                                                          // as it is.
                                                          if (stream.CanSeek)
                                                          {
                                                              stream.SetLength(0);
                                                          }

                                                          await stream.WriteAsync(bytes, token)
                                                                      .ConfigureAwait(true);

                                                          // TryGetLocalPath gives null for storage without a
                                                          // local path, and then only the file name is
                                                          // reported.
                                                          return file.TryGetLocalPath() ?? file.Name;
                                                      });
}
