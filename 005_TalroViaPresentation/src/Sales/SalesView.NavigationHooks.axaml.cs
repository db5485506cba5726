namespace TalroVia.Presentation.Sales;

using Avalonia.Controls;
using TalroVia.Presentation.Navigation;
using PosBuildInfo = TalroVia.Presentation.BuildInfo;

/// <summary>Point-of-sale screen.</summary>
public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    /// <inheritdoc />
    public async Task OnNavigatedToAsync(object? parameter, CancellationToken cancellationToken)
    {
        await SalesPageHooks.PresentationHook.OnPageActivatedAsync(null, cancellationToken).ConfigureAwait(true);

        // Anonymous type: read by property name (see AnonymousObject compiled binding).
        // "SaleToStage": the Register / Returns screen asked to stage a completed tab.
        // "SaleToReturn": the Register / History screen asked to stage a prior sale for a refund or exchange.
        foreach (var name in new[] { "SaleToStage", "SaleToReturn" })
        {
            // Matches on the runtime property name with ordinal comparison, so a parameter object
            // without that property, or a null parameter, is skipped rather than failing.
            if (parameter is null || !string.Equals(parameter.GetType().GetProperty(name)?.Name, name,
                StringComparison.Ordinal))
            {
                continue;
            }

            // A property holding something other than a PosTabSnapshotDto, including null, is
            // skipped; only a snapshot can be staged.
            if (parameter.GetType().GetProperty(name)!.GetValue(parameter) is not PosTabSnapshotDto snapshot)
            {
                continue;
            }

            // Both keys are checked in order, so a parameter carrying both stages the completed
            // tab first and then the prior sale for return.
            await SalesPageHooks.PresentationHook.RequestStageSaleAsync(
                name == "SaleToReturn" ? StageSaleMode.ReturnOrExchange : StageSaleMode.Complete,
                snapshot, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <inheritdoc />
    public Task OnNavigatedFromAsync(CancellationToken cancellationToken)
    {
        // Runs synchronously before the returned task, so parked state is saved before navigation
        // continues.
        SalesPageHooks.PresentationHook.OnPageDeactivatedSaveParked();
        return Task.CompletedTask;
    }

    /// <summary>"Open return" on a pending / fiscal-only orphan receipt row: close that tab and open
    /// the same bill on the refund grid (valid register session only).</summary>
    private async void OnRefusedRowAction(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The tab id travels in the button's Tag; a missing or non-string Tag makes the click a
        // no-op.
        if (sender is not Button { Tag: string tabId })
        {
            return;
        }

        // Without a standalone licence the receipt opens for locked review instead of refund or
        // exchange.
        var mode = PosBuildInfo.IsStandaloneLicensed ? StageSaleMode.ReturnOrExchange : StageSaleMode.LockedReview;
        await SalesPageHooks.PresentationHook.OpenOrphanReceiptReturnAsync(tabId, mode, CancellationToken.None)
            .ConfigureAwait(true);
    }

    /// <summary>"Remove" on an abandoned (orphan) receipt the cashier chose not to open for a refund
    /// or hold. Discards the engine stash only — never posts a void or touches ERCA.</summary>
    private void OnRefusedRowRemoved(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tabId })
        {
            SalesPageHooks.PresentationHook.AbandonOrphanReceipt(tabId);
        }
    }
}
