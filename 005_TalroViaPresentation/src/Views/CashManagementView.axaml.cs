/*
 * Runs the cash management screen: it binds the given view model and forwards button clicks to its
 * operations. Any property change on the view model's Approval object drives one approval prompt
 * placed in the ApprovalHost control. A non-null Prompt shows it, and a null Prompt releases it.
 * After load, a one-shot background timer warms that same prompt instance. Pay, open and close
 * actions go to ViewTasks rather than being awaited.
 */
using System;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Cash management screen. Approvals render through the shared ApprovalPromptView
/// hosted in the view's approval host.
/// </summary>
public sealed partial class CashManagementView : UserControl
{
    private ApprovalPromptView? approvalWindow;
    private bool approvalWarmScheduled;

    public CashManagementView(CashManagementViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // The handler ignores the property name and re-reads Prompt on every change.
        viewModel.Approval.PropertyChanged += OnApprovalMoved;
        Loaded += (_, _) => ScheduleApprovalWarm();
    }

    private void OnApprovalMoved(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var host = this.FindControl<ContentControl>("ApprovalHost");
        if (host is null) return;
        var prompt = (DataContext as CashManagementViewModel)?.Approval.Prompt;
        if (prompt is not null)
        {
            // The prompt is created at most once, so later approvals reuse the same view and the
            // host's content is set only once.
            approvalWindow ??= KeepApprovalWindow(host);
            approvalWindow.Show(prompt);
            return;
        }
        approvalWindow?.Release();
    }

    private static ApprovalPromptView KeepApprovalWindow(ContentControl host)
    {
        // The approval window is kept for the view's lifetime.
        var window = ApprovalPromptView.Kept();
        host.Content = window;
        return window;
    }

    private void ScheduleApprovalWarm()
    {
        // The flag stops a repeated Loaded event from scheduling a second warm-up timer.
        if (approvalWarmScheduled || DataContext is not CashManagementViewModel) return;
        approvalWarmScheduled = true;
        // Two seconds after this view loads, the approval window is warmed in the
        // background so the first real approval opens quickly.
        DispatcherTimer.RunOnce(() =>
        {
            // If an approval opened during the delay, warming is skipped because the prompt is
            // already in use.
            if (DataContext is not CashManagementViewModel vm || vm.Approval.IsOpen) return;
            if (this.FindControl<ContentControl>("ApprovalHost") is not { } host) return;
            approvalWindow ??= KeepApprovalWindow(host);
            // ClientSize is null when the view has no top level, and it is passed on as is.
            approvalWindow.Warm(vm.Localiser, TopLevel.GetTopLevel(this)?.ClientSize);
        }, TimeSpan.FromSeconds(2), DispatcherPriority.Background);
    }

    private async void OnExportMovements(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm)
            await vm.ExportMovementsAsync(vm.ExportFolder).ConfigureAwait(true);
    }

    private void OnOpen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) Observe(vm.OpenAsync());
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) Observe(vm.CloseAsync());
    }

    private void OnPayIn(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) Observe(vm.PayInAsync());
    }

    private void OnPayOut(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) Observe(vm.PayOutAsync());
    }

    private void OnUseTotal(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) vm.UseDenominationTotal();
    }

    /// <summary>
    /// The task is not awaited here; ViewTasks observes it and rethrows any fault.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task work)
    {
        ViewTasks.ObserveAndRethrow(work);
    }

    private void OnPrintReport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashManagementViewModel vm) vm.PrintReport();
    }
}
