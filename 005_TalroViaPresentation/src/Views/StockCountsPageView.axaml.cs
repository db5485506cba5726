/*
 * Code-behind for the stock counts page: it forwards button clicks, keys and table events to the
 * view model held in DataContext, and keeps the keyboard on the find field between scans. Awaited
 * model actions go through Run, and export and import go through Observe, so each running task is
 * handed to ViewTasks. Run and the scan handlers then call FocusScanSoon. That method posts a
 * focus request, which moves focus only while the model asks for it. Export and import use the
 * platform storage pickers and exchange sheet text as UTF-8 CSV.
 */
using Avalonia.VisualTree;
using System.Linq;
using System.ComponentModel;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.StockCounts)]
public sealed partial class StockCountsPageView : UserControl
{
    /// <summary>
    /// Maps true to 0.6 opacity and false to fully opaque.
    /// </summary>
    public static readonly IValueConverter FadeOpacity = new FuncValueConverter<bool, double>(faded => faded ? 0.6 : 1d);

    /// <summary>
    /// Resolved from DataContext on every access, so it is null whenever the context is another
    /// type; the `?.` handlers then do nothing.
    /// </summary>
    private TalroVia.Presentation.ViewModels.StockCountsPageViewModel? Model => DataContext as TalroVia.Presentation.ViewModels.StockCountsPageViewModel;

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();
    private void OnDismissButton(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnStart(object? sender, RoutedEventArgs e) => Run(model => model.OpenAsync());
    private void OnAccuracy(object? sender, RoutedEventArgs e) => Model?.OpenAccuracy();

    private void OnNew(object? sender, RoutedEventArgs e)
    {
        Model?.BeginNew();
        // Posting at Loaded priority lets queued layout work run first, so a control shown by
        // BeginNew can take focus.
        Dispatcher.UIThread.Post(FocusCountName, DispatcherPriority.Loaded);
    }

    /// <summary>Puts the keyboard in the find box, its text selected, ready for the next scan.</summary>
    private void FocusFindField()
    {
        // When finding by name, focus goes to the picker's inner box with no text selection; if
        // that box is null, nothing is focused.
        if (Model is { FindsByName: true }) { FindPicker.Box?.Focus(); return; }
        FindField.Focus();
        FindField.SelectAll();
    }

    /// <summary>
    /// Tab leaves a line for the next one (Shift+Tab for the one before), keeping what was typed without a notice;
    /// at either end of the page the key is left to the usual focus order.
    /// </summary>
    private void MoveToNextLine(Control box, CountLineViewModel line, StockCountsPageViewModel model, bool backwards, KeyEventArgs e)
    {
        var lines = model.PageLines;
        // For example, on the last of three lines Tab gives index 3, which is out of range;
        // Shift+Tab on the first gives -1.
        var next = lines.IndexOf(line) + (backwards ? -1 : 1);
        // The line is recorded before the range check, so it is kept even when Tab leaves the
        // page's ends.
        model.RecordQuietly(line);
        if (next < 0 || next >= lines.Count)
        {
            return;
        }

        // Only a TextBox bound directly to the next line's view model matches; if none is in the
        // visual tree, the event stays unhandled and Tab follows the usual focus order.
        var target = LinesList.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(candidate => ReferenceEquals(candidate.DataContext, lines[next]));
        if (target is not null)
        {
            e.Handled = true;
            target.Focus(NavigationMethod.Tab);
            target.SelectAll();
        }
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        e.Handled = true;
        model.SortByDate(e.Direction == ListSortDirection.Descending);
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Only CountRowViewModel items select a count; other items are ignored.
        if (e.Item is CountRowViewModel row) { model.Select(row.Uid); FocusScanSoon(); }
    }

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.Back();
    private void OnFinish(object? sender, RoutedEventArgs e) => Run(model => model.FinishAsync());
    private void OnRecount(object? sender, RoutedEventArgs e) => Run(model => model.RecountAsync());
    private void OnBeginApply(object? sender, RoutedEventArgs e) => Model?.BeginApply();
    private void OnApply(object? sender, RoutedEventArgs e) => Run(model => model.ApplyAsync());
    private void OnBeginCancel(object? sender, RoutedEventArgs e) => Model?.BeginCancel();
    private void OnConfirmCancel(object? sender, RoutedEventArgs e) => Run(model => model.CancelAsync());
    private void OnRecordBatch(object? sender, RoutedEventArgs e)
    {
        Model?.RecordBatch();
        FocusScanSoon();
    }

    private void OnOpenAdjustment(object? sender, RoutedEventArgs e)
    {
        Model?.OpenAdjustment();
    }

    private void OnEditInBulk(object? sender, RoutedEventArgs e)
    {
        Model?.EditInBulk();
    }

    private void OnScanCommitted(object? sender, RoutedEventArgs e) { Model?.Scan(); FocusScanSoon(); }

    /// <summary>Enter in the find field records the scan; the keyboard stays there for the next one.</summary>
    private void OnFindKey(object? sender, KeyEventArgs e)
    {
        // Enter with any modifier held falls through to default handling.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        OnScanCommitted(sender, e);
    }

    private void OnScanQuantityKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        // Enter in the quantity box only returns focus to the find field; nothing is recorded
        // here.
        FocusFindField();
    }

    private void OnFindModeChanged(object? sender, SelectionChangedEventArgs e) => FocusScanSoon();

    // Tab / Shift+Tab – переход к следующей/предыдущей строке, Enter – запись строки.
    private void OnLineKey(object? sender, KeyEventArgs e)
    {
        // The `is` pattern binds to KeyModifiers, so this means Tab with no modifier or with Shift
        // alone.
        var moves = e.Key == Key.Tab && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift;
        if (!(moves || e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) || Model is not { } model) return;
        // A pack-size box resolves to its owning line, so Tab and Enter there act on that line.
        var content = (sender as Control)?.DataContext switch
        {
            CountLineViewModel line => line,
            CountPackBoxViewModel pack => pack.Owner,
            _ => null,
        };
        if (content is null) return;
        if (moves) MoveToNextLine((Control)sender!, content, model, e.KeyModifiers == KeyModifiers.Shift, e);
        else { e.Handled = true; model.Record(content); }
    }

    private static CountLineViewModel? OwnerOf(Control box) => box.DataContext switch
    {
        CountLineViewModel line => line,
        CountPackBoxViewModel pack => pack.Owner,
        _ => null,
    };

    private void OnExport(object? sender, RoutedEventArgs e) => Observe(ExportAsync());
    private void OnImport(object? sender, RoutedEventArgs e) => Observe(ImportAsync());
    private async Task ExportAsync()
    {
        if (Model is not { } model || TopLevel.GetTopLevel(this) is not { } top) return;
        // Continuations stay on the UI thread, which the picker and the model calls below run on.
        var sheet = await model.ExportAsync().ConfigureAwait(true);
        if (sheet.Verdict != CountExportVerdict.Exported) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = model.SheetFileName,
            DefaultExtension = "csv",
            FileTypeChoices = [new(model.SheetFileKind) { Patterns = ["*.csv"] }],
        }).ConfigureAwait(true);
        // A cancelled save picker yields null, and nothing is written.
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
        if (stream.CanSeek) stream.SetLength(0); // перезапись – без хвоста прежнего файла
        // GetBytes emits no byte-order mark, so the file is UTF-8 without a preamble.
        var payload = Encoding.UTF8.GetBytes(sheet.Text);
        await stream.WriteAsync(payload).ConfigureAwait(true);
        // The export is announced only after the write completes; a failed write throws into the
        // observed task instead.
        model.SayExported(sheet);
    }

    private async Task ImportAsync()
    {
        if (Model is not { } model || TopLevel.GetTopLevel(this) is not { } top) return;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(model.SheetFileKind) { Patterns = ["*.csv"] }],
        }).ConfigureAwait(true);
        // A cancelled open picker returns an empty list.
        if (picked.Count == 0) return;
        await using var stream = await picked[0].OpenReadAsync().ConfigureAwait(true);
        // By default StreamReader still honours a byte-order mark found in the file over the UTF-8
        // default.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync().ConfigureAwait(true);
        await model.ImportAsync(text).ConfigureAwait(true);
    }

    /// <summary>
    /// With no model, the action is not started and no focus request is posted.
    /// </summary>
    private void Run(Func<TalroVia.Presentation.ViewModels.StockCountsPageViewModel, Task> act)
    {
        // The continuation is scheduled on the captured UI context so FocusScanSoon runs after the
        // action ends, even when the action faults or is cancelled; the unwrapped task carries the
        // action's own outcome and is what gets observed.
        if (Model is { } model)
            Observe(act(model).ContinueWith(t => { FocusScanSoon(); return t; }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap());
    }

    private void FocusScanSoon() => Dispatcher.UIThread.Post(() =>
    {
        // Focus moves only while counting, with no dialog open, and when the model has set
        // FocusScan.
        if (Model is { IsCounting: true, IsAnyDialogOpen: false, FocusScan: true } model)
        {
            // Clearing the flag makes each request one-shot: later posts do nothing until the
            // model sets it again.
            model.FocusScan = false;
            FocusFindField();
        }
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// Closing a modal re-checks whether the find field should take focus.
    /// </summary>
    private void OnModalClosed(object? sender, EventArgs e) => FocusScanSoon();

    private static void Observe(Task running) => ViewTasks.Observe(running);
}
