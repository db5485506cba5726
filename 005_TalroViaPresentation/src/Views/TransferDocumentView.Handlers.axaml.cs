using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A stock transfer document: its header, the line entry row and the tables of
/// pending and sent lines. Columns that mean nothing for the current document
/// are cut from the tables.
/// </summary>
[EditionFeature(Feature.Transfers)]
public sealed partial class TransferDocumentView : UserControl
{
    private readonly BrarivanTableColumn[] pending;
    private readonly BrarivanTableColumn[] sent;
    private TransferDocumentViewModel watched;

    public TransferDocumentView()
    {
        InitializeComponent();
        // Snapshot the columns in their declared order so Recut can put back any it removed. Recut
        // finds the batch column at index 1 of both tables and the value column at index 3 of the
        // sent lines, so reordering the columns in the markup moves what gets cut.
        pending = PendingLines.Columns.ToArray();
        sent = SentLines.Columns.ToArray();
        DataContextChanged += (_, _) => Watch();
    }

    private TransferDocumentViewModel Model => DataContext as TransferDocumentViewModel;

    private void Watch()
    {
        // Unhook the previous model, or it would keep recutting this view and hold a reference to
        // it.
        if (watched != null)
            watched.PropertyChanged -= OnModelChanged;
        watched = Model;
        if (watched != null)
            watched.PropertyChanged += OnModelChanged;
        Recut();
    }

    private void OnModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A notification with a null or empty name (everything changed) recuts, as does a change to
        // ShowsBatchColumn or ShowsValue.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(TransferDocumentViewModel.ShowsBatchColumn)
            || e.PropertyName == nameof(TransferDocumentViewModel.ShowsValue))
            Recut();
    }

    /// <summary>
    /// Once a product is picked, move on to its quantity.
    /// </summary>
    private void OnProductPicked(object sender, ProductPickedEventArgs e)
    {
        // Deferred to Loaded priority so the focus moves after the pick has been handled.
        Dispatcher.UIThread.Post(FocusEntryQuantity, DispatcherPriority.Loaded);
    }

    private void FocusEntryQuantity()
    {
        var box = EntryQuantity
            .GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault();
        // The inner box may not exist yet; then focus stays where it is.
        if (box == null) return;
        box.Focus(NavigationMethod.Tab);
        box.SelectAll();
    }

    /// <summary>Enter on the quantity writes the line out.</summary>
    private void OnEntryQuantityKey(object sender, KeyEventArgs e)
    {
        // Enter with any modifier, or with no model, passes on unhandled.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model)
            return;
        e.Handled = true;
        // Focus returns to the product only when the line was added. On refusal it stays on the
        // quantity.
        if (model.AddLine())
            Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Cut the columns that mean nothing here: the batch column off both tables
    /// while batches are not shown, the value column off the sent lines while
    /// values are not shown.
    /// </summary>
    private void Recut()
    {
        // With no model both flags are false, so the batch and value columns are cut.
        var batch = Model?.ShowsBatchColumn == true;
        var value = Model?.ShowsValue == true;
        Cut(PendingLines, pending, column => batch || column != pending[1]);
        Cut(SentLines, sent, column => (batch || column != sent[1]) && (value || column != sent[3]));
    }

    private static void Cut(
        BrarivanTable table, BrarivanTableColumn[] all, Func<BrarivanTableColumn, bool> keep)
    {
        var wanted = all.Where(keep).ToArray();
        // Leave the table alone when it already has the wanted columns, rather than rebuilding on
        // every recut.
        if (table.Columns.SequenceEqual(wanted)) return;
        table.Columns.Clear();
        foreach (var column in wanted)
            table.Columns.Add(column);
    }

    private void OnBack(object sender, RoutedEventArgs e) => Model?.Back();

    private void OnCancelTransfer(object sender, RoutedEventArgs e) => Model?.BeginCancel();

    private void OnSaveNote(object sender, RoutedEventArgs e) => SaveNoteFile(this, Model);

    /// <summary>
    /// Produce the transfer note and put it where the person asked.
    /// </summary>
    internal static void SaveNoteFile(
        Avalonia.Controls.Control owner, TransferDocumentViewModel model)
    {
        if (model == null) return;
        ViewTasks.Observe(
            model.SaveNoteAsync((bytes, token) =>
                RecordFiles.SaveProducedAsync(
                    owner, Application.Interchange.TableExportFormat.Pdf,
                    model.NoteFileStem(), model.NoteFormatName,
                    _ => Task.FromResult(bytes), token)),
            "/_/src/Presentation/Features/Transfers/TransferDocumentView.axaml.cs");
    }

    private void OnEditInBulk(object sender, RoutedEventArgs e) => Model?.EditInBulk();

    private void OnSaveDraft(object sender, RoutedEventArgs e) =>
        Run(model => model.SaveDraftAsync());

    private void OnSaveChanges(object sender, RoutedEventArgs e) =>
        Run(model => model.SaveChangesAsync());

    private void OnSendNow(object sender, RoutedEventArgs e) =>
        Run(model => model.SendNowAsync());

    private void OnDispatch(object sender, RoutedEventArgs e) =>
        Run(model => model.DispatchAsync());

    private void OnComplete(object sender, RoutedEventArgs e) =>
        Run(model => model.CompleteAsync());

    private void OnBeginReceive(object sender, RoutedEventArgs e) => Model?.BeginReceive();

    private void OnReceive(object sender, RoutedEventArgs e) =>
        Run(model => model.ReceiveAsync());

    private void OnAddLine(object sender, RoutedEventArgs e) => Model?.AddLine();

    private void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        if (Model is { } model
            && (sender as Control)?.DataContext is TransferDocumentLineViewModel line)
            model.RemoveLine(line);
    }

    private void Run(Func<TransferDocumentViewModel, Task> act)
    {
        if (Model is { } model)
            TransfersPageView.Observe(act(model));
    }
}
