using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A transfer's page, for drafting, sending, tracking or cancelling a
/// transfer. One view serves both ends of the transfer.
/// </summary>
[EditionFeature(Feature.RetailInventory)]
public sealed partial class TransferDocumentView : UserControl
{
    /// <summary>The columns as built, by table. They are kept so that the
    /// layout can be cut again later.</summary>
    readonly BrarivanTableColumn[] pending;
    readonly BrarivanTableColumn[] sent;

    /// <summary>The model whose changes we watch.</summary>
    TransferDocumentViewModel? watched;

    public TransferDocumentView()
    {
        InitializeComponent();
        // The full column lists are copied before any cut, because Recut removes columns from the
        // tables and could not bring them back otherwise.
        pending = PendingLines.Columns.ToArray();
        sent = SentLines.Columns.ToArray();
        DataContextChanged += (_, _) => Watch();
    }

    TransferDocumentViewModel? Model => DataContext as TransferDocumentViewModel;

    void Watch()
    {
        // Unhook from the old model before taking the new one, so a model that is swapped out no
        // longer drives this view's columns.
        if (watched is not null) watched.PropertyChanged -= OnModelChanged;
        watched = Model;
        if (watched is not null) watched.PropertyChanged += OnModelChanged;
        Recut();
    }

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name, which means every property changed, triggers a recut,
        // as does a change to ShowsBatchColumn or ShowsValue.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(TransferDocumentViewModel.ShowsBatchColumn)
            || e.PropertyName == nameof(TransferDocumentViewModel.ShowsValue)) Recut();
    }

    /// <summary>
    /// Focus moves at Loaded priority so that it happens after the picker's own handling of the
    /// pick.
    /// </summary>
    void OnProductPicked(object? sender, ProductPickedEventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(
            FocusEntryQuantity, Avalonia.Threading.DispatcherPriority.Loaded);

    void OnEntryQuantityKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter) return;
        // Only a plain Enter adds the line. Enter pressed with any modifier key is passed on.
        if (e.KeyModifiers != KeyModifiers.None) return;
        if (Model is not { } model) return;

        e.Handled = true;
        // Focus goes back to the product picker only when a line was added, so a failed add keeps
        // the cursor in the quantity box.
        if (model.AddLine())
            Avalonia.Threading.Dispatcher.UIThread.Post(
                FocusProduct, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Show only the columns that apply: the lot column when lots
    /// are shown, and the sent table's value column when values are shown.</summary>
    void Recut()
    {
        var batch = Model?.ShowsBatchColumn ?? false;
        var value = Model?.ShowsValue ?? false;
        // Columns are matched by their index in the array built at startup, so the lot column must
        // stay second in both tables and the value column fourth in the sent table, or the wrong
        // column is hidden.
        Cut(PendingLines, pending, c => batch || c != pending[1]);
        Cut(SentLines, sent, c =>
            (batch || c != sent[1])
            && (value || c != sent[3]));
    }

    static void Cut(
        BrarivanTable table, BrarivanTableColumn[] all, Func<BrarivanTableColumn, bool> keep)
    {
        var wanted = all.Where(keep).ToArray();
        // Leaves the table alone when its columns already match, so a recut that changes nothing
        // does not rebuild the table.
        if (table.Columns.SequenceEqual(wanted)) return;
        table.Columns.Clear();
        foreach (var column in wanted) table.Columns.Add(column);
    }

    void OnBack(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Model?.Back();

    void OnCancelTransfer(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Model?.BeginCancel();

    void OnSaveNote(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SaveNoteFile(this, Model);

    /// <summary>
    /// Saves the transfer's note as an HTML file.
    /// </summary>
    internal static void SaveNoteFile(
        Avalonia.Controls.Control owner, TransferDocumentViewModel? model)
    {
        if (model is null) return;
        ViewTasks.Observe(model.SaveNoteAsync((bytes, c) =>
                RecordFiles.SaveProducedAsync(owner,
                    TalroVia.Application.Interchange.TableExportFormat.Html,
                    model.NoteFileStem(), model.NoteFormatName,
                    _ => Task.FromResult<byte[]>(bytes), c)));
    }

    void OnEditInBulk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Model?.EditInBulk();

    void OnSaveDraft(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Run(m => m.SaveDraftAsync());

    void OnSaveChanges(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Run(m => m.SaveChangesAsync());

    void OnSendNow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Run(m => m.SendNowAsync());

    void OnDispatch(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Run(m => m.DispatchAsync());

    void OnComplete(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Run(m => m.CompleteAsync());

    void OnAddLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Model?.AddLine();

    void OnRemoveLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Model is null) return;
        // The line comes from the clicked button's row, not from any selection.
        if (sender is Control c && c.DataContext is TransferDocumentLineViewModel line)
            Model.RemoveLine(line);
    }

    void Run(Func<TransferDocumentViewModel, Task> act)
    {
        if (Model is { } model)
            TransfersPageView.Observe(act(model));
    }
}
