/*
 * Builds the return-invoice history page. The constructor keeps the view model, builds the layout,
 * and wires table, button and keyboard events to model calls. Loading starts on the first attach,
 * and focus then moves to the number box. Detaching unhooks the handlers and disposes this model
 * and any linked sale-history model. A linked sale history comes from the injected delegate and is
 * shown in an overlay host. The attached, detached and openingLinked flags guard against repeated
 * loads, late results and overlapping opens.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The return-invoice history. Opening a row shows its detail, from which the history
/// of the original sale can be opened on top of it.
/// </summary>
public sealed partial class ReturnsHistoryView : UserControl, IPageViewLifecycle
{
    private ReturnsHistoryViewModel model = null!;
    /// <summary>
    /// When null, OpenLinkedSaleAsync returns without opening anything.
    /// </summary>
    private Func<Guid, Task<SalesHistoryView?>>? openSale;

    public ReturnsHistoryView(
        ReturnsHistoryViewModel model,
        Func<Guid, Task<SalesHistoryView?>>? openSale = null)
    {
        // The layout wires the model's methods, so the model is kept before it is built.
        this.model = model;
        DataContext = model;
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            // A later re-attach does not reload the list or move focus again.
            if (attached)
                return;
            attached = true;
            _ = model.LoadAsync();
            // Background priority lets higher-priority queued work run before focus is set.
            Dispatcher.UIThread.Post(() => NumberBox.Focus(), DispatcherPriority.Background);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Set before disposal so an OpenLinkedSaleAsync still awaiting sees it and disposes
            // its late result.
            detached = true;
            model.PropertyChanged -= OnChanged;
            model.InvoiceReady -= OnPdf;
            if (linkedModel != null)
                linkedModel.PropertyChanged -= OnLinkedChanged;
            linkedModel?.Dispose();
            model.Dispose();
        };
        table.ItemInvoked += (_, e) =>
        {
            if (e.Item is not ReturnRowViewModel row)
                return;
            // The invoked row is remembered before the model starts opening its detail.
            opener = row;
            _ = model.OpenAsync(row.Uid);
        };
        table.SortRequested += (_, e) =>
        {
            model.SortBy(e.MemberPath, e.Direction);
            // Marked handled because the model does the sorting, not the table.
            e.Handled = true;
        };
        table.ExportRequested += (_, e) => _ = ExportAsync(e.Format, false);
        model.PropertyChanged += OnChanged;
        model.InvoiceReady += OnPdf;
        clear.Click += (_, _) => model.ClearAll();
        clearNumber.Click += (_, _) => model.Number = string.Empty;
        retry.Click += (_, _) => _ = model.LoadAsync();
        cancelRead.Click += (_, _) => model.CancelRead();
        retryExport.Click += (_, _) => ExportAsync(model.PendingExportFormat, true);
        cancelExport.Click += (_, _) => model.CancelExport();
        this.openSale = openSale;
        // Tunnel routing lets this handler see keys before child controls such as the number box
        // consume them.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // A linked sale history owns keys while it is open.
            if (linked.IsVisible)
                return;
            // Escape first closes an open detail, and only cancels a busy read when no detail is
            // open.
            if (e.Key == Key.Escape && model.IsDetailOpen)
            {
                model.CloseDetail();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && model.IsBusy)
            {
                model.CancelRead();
                e.Handled = true;
            }
            else if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.IsListOpen)
            {
                NumberBox.Focus();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Opens the history of the original sale over the current detail. A result that
    /// arrives after the view was detached or the detail changed is disposed.</summary>
    private async Task OpenLinkedSaleAsync(Guid uid)
    {
        // An empty id, no delegate, an open overlay, an open already running or a detached view
        // all end the call with no effect.
        if (uid == Guid.Empty || openSale == null || linked.IsVisible || openingLinked || detached)
            return;
        openingLinked = true;
        // Captured so a detail change during the await can be detected by reference.
        var detail = model.Detail;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var candidate = await openSale(uid).ConfigureAwait(true);
            // For example, if the user closes or switches the detail while loading, the fetched
            // history is disposed instead of shown.
            if (detached || !ReferenceEquals(model.Detail, detail))
            {
                (candidate?.DataContext as SalesHistoryViewModel)?.Dispose();
                return;
            }
            // A null view or one without a sale-history model counts as unavailable.
            if (candidate?.DataContext is not SalesHistoryViewModel history)
            {
                model.ReportLinkedUnavailable();
                return;
            }
            linkedModel = history;
            linkedModel.PropertyChanged += OnLinkedChanged;
            linked.Content = candidate;
            // The first two layout children are disabled so input cannot reach the content under
            // the overlay.
            linked.IsVisible = true;
            ((Grid)Content!).Children[0].IsEnabled = false;
            ((Grid)Content!).Children[1].IsEnabled = false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure is only reported while the same detail is still shown on an attached view.
            if (!detached && ReferenceEquals(model.Detail, detail))
                model.ReportLinkedUnavailable();
        }
        finally { openingLinked = false; }
    }

    /// <summary>Cell text of at most two lines whose full value is also shown as a tool tip.</summary>
    private static TextBlock CreateClampedTextCell(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.TextWrapping = TextWrapping.Wrap;
        // Text is clamped to two lines with an ellipsis, and the tool tip bound below shows the
        // full value.
        text.MaxLines = 2;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Bind(ToolTip.TipProperty, new Binding(path));
        return text;
    }

    /// <summary>A centred status pill bound to a text and a tone.</summary>
    private static StatusPill CreateStatusCell(string textPath, string tonePath)
    {
        var pill = new StatusPill();
        pill.Bind(StatusPill.TextProperty, new Binding(textPath));
        pill.Bind(StatusPill.ToneProperty, new Binding(tonePath));
        pill.HorizontalAlignment = HorizontalAlignment.Center;
        return pill;
    }
}
