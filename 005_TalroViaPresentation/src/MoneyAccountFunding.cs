/*
 * Shows a put-in or take-out session for an account as a modal surface on the shell window,
 * resolving to the flag the model passes when it raises Closed. Both public methods use OpenAsync,
 * which allows one session at a time and returns false without a window or when the model declines
 * to begin.
 */
using TalroVia.Application.Finance;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation;

/// <summary>
/// UI-thread surface/model host for money account put-in/take-out sessions. The view
/// model owns the state; this thin host creates one retained surface per model and
/// reports the terminal outcome to the awaiting account page.
/// </summary>
public sealed class MoneyAccountFunding : IMoneyAccountFunding
{
    private readonly Func<ShellWindow?> shell;
    private readonly MoneyAccountFundingViewModel model;
    private MoneyAccountFundingSurface? surface;
    private bool inFlight;

    public MoneyAccountFunding(Func<ShellWindow?> shell, MoneyAccountFundingViewModel model)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(model);
        this.shell = shell;
        this.model = model;
    }

    public Task<bool> PutMoneyInAsync(Guid accountUid) =>
        OpenAsync(accountUid, AccountFundingDirection.In);

    public Task<bool> TakeMoneyOutAsync(Guid accountUid) =>
        OpenAsync(accountUid, AccountFundingDirection.Out);

    private async Task<bool> OpenAsync(Guid accountUid, AccountFundingDirection direction) {
        // A second call while a session is open returns false at once rather than waiting.
        if (inFlight) return false;
        var window = shell();
        if (window is null) return false;

        inFlight = true;
        try {
            if (!await model.BeginAsync(accountUid, direction).ConfigureAwait(true)) return false;
            // The surface is built on first use and kept, so later sessions reuse it with the same
            // model.
            var kept = surface ??= new MoneyAccountFundingSurface { DataContext = model };
            // Awaiting code resumes asynchronously, not inside OnClosed while Closed is still
            // being raised.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnClosed(object? sender, bool recorded)
            {
                // Detaching first limits this handler to one run per session.
                model.Closed -= OnClosed;
                window.CloseModal(kept);
                done.TrySetResult(recorded);
            }
            model.Closed += OnClosed;
            window.ShowModal(kept);
            return await done.Task.ConfigureAwait(true);
        } finally { inFlight = false; }
    }
}
