/*
 * Routes approval and confirmation prompts to the first approval surface available at the time of
 * the call, running all surface work on the Avalonia UI thread. Each request returns a task that
 * completes when the prompt answers, is dismissed, or the caller cancels. A cancelled request, or
 * one with no surface, answers null or Stopped instead of waiting. RequestAsync keeps its session
 * in a field so that RetryAsync can reopen the same prompt with a new pending answer.
 * ConfirmWithAlternativeAsync builds a separate prompt that RetryAsync never sees.
 */
using Avalonia.Threading;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// The composition root’s adapter between the application seam and the presentation veil:
/// resolves the realm’s approval surface on every call and marshals onto its
/// dispatcher. A cancelled request answers with no credential, so an abandoned realm
/// degrades to a refusal rather than hanging the caller.
/// </summary>
public sealed class ApprovalPromptRouter : IApprovalPrompt
{
    /// <summary>
    /// Factories are tried in order on every call, so a surface that becomes available later is
    /// picked up without rebuilding the router.
    /// </summary>
    private readonly IReadOnlyList<Func<IApprovalSurface?>> surfaces;
    private readonly Func<ILocaliser> localiser;
    /// <summary>
    /// This is written only on the UI thread, once a RequestAsync prompt has actually opened, and
    /// RetryAsync reopens it.
    /// </summary>
    private Session? current;

    public ApprovalPromptRouter(Func<ILocaliser> localiser,
        params Func<IApprovalSurface?>[] surfaces)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(surfaces);
        this.localiser = localiser;
        this.surfaces = surfaces;
    }

    public bool CanRetry => current is not null;

    public Task<ApprovalCredential?> RequestAsync(ApprovalRequest request,
        CancellationToken cancellationToken = default)
    {
        var session = new Session();
        IApprovalSurface? opened = null;
        // TrySetResult returns true only if cancellation wins the race against an answer, so the
        // surface is closed at most once. The opened field is still null if cancellation comes
        // before the prompt opens.
        var registration = cancellationToken.Register(() =>
        {
            if (session.Answer.TrySetResult(null))
                Marshal(() => opened?.CloseApproval());
        });
        // Disposing the registration after any outcome keeps the token from holding this closure
        // after the request has ended.
        session.Answer.Task.ContinueWith(_ => registration.Dispose(),
            TaskScheduler.Default);
        Marshal(() =>
        {
            var surface = Surface();
            if (surface is null)
            {
                session.Answer.TrySetResult(null);
                return;
            }
            // Cancellation may have completed the answer after Marshal posted this work but before
            // it ran, so no prompt is opened.
            if (session.Answer.Task.IsCompleted)
                return;
            // The callbacks read session.Answer when they run rather than capturing it, so after
            // RetryAsync swaps in a new source the same prompt completes the retry's task.
            var prompt = new ApprovalPromptViewModel(localiser(), request,
                credential => session.Answer.TrySetResult(credential),
                () =>
                {
                    surface.CloseApproval();
                    session.Answer.TrySetResult(null);
                },
                surface.Reassurance);
            session.Prompt = prompt;
            current = session;
            opened = surface;
            session.Surface = surface;
            surface.OpenApproval(prompt);
        });
        return session.Answer.Task;
    }

    public Task<ApprovalCredential?> RetryAsync(ApprovalRequest request,
        CancellationToken cancellationToken = default)
    {
        var session = current;
        if (session?.Prompt is not { } prompt)
            return Task.FromResult<ApprovalCredential?>(null);
        // The earlier task stays as it was, and only answers from now on reach the new source.
        session.Answer = new TaskCompletionSource<ApprovalCredential?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var answered = session.Answer.Task;
        var registration = cancellationToken.Register(() =>
        {
            if (session.Answer.TrySetResult(null))
                Marshal(() => session.Surface?.CloseApproval());
        });
        answered.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        Marshal(() =>
        {
            // If cancellation already answered null before this posted work ran, the prompt stays
            // closed.
            if (!answered.IsCompleted)
                prompt.Reopen(ApprovalStringKeys.RefusedUnknown);
        });
        return answered;
    }

    /// <summary>
    /// Both SellAtMinimum and Stopped map to false here, so only an explicit continue counts as
    /// consent.
    /// </summary>
    public async Task<bool> ConfirmAsync(ApprovalRequest request,
        CancellationToken cancellationToken = default) =>
        await ConfirmWithAlternativeAsync(request, cancellationToken).ConfigureAwait(false)
            == ApprovalConfirmation.Authorised;

    public Task<ApprovalConfirmation> ConfirmWithAlternativeAsync(ApprovalRequest request,
        CancellationToken cancellationToken = default)
    {
        var answer = new TaskCompletionSource<ApprovalConfirmation>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        IApprovalSurface? opened = null;
        var registration = cancellationToken.Register(() =>
        {
            if (answer.TrySetResult(ApprovalConfirmation.Stopped))
                Marshal(() => opened?.CloseApproval());
        });
        answer.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        Marshal(() =>
        {
            var surface = Surface();
            if (surface is null)
            {
                answer.TrySetResult(ApprovalConfirmation.Stopped);
                return;
            }
            if (answer.Task.IsCompleted)
                return;
            // The credential callback is ignored here; only continue, alternative or dismissal
            // decide the outcome, and each of them closes the prompt.
            var prompt = new ApprovalPromptViewModel(localiser(), request, _ => { },
                () =>
                {
                    surface.CloseApproval();
                    answer.TrySetResult(ApprovalConfirmation.Stopped);
                },
                surface.Reassurance,
                proceed: () =>
                {
                    surface.CloseApproval();
                    answer.TrySetResult(ApprovalConfirmation.Authorised);
                },
                sellAtMinimum: () =>
                {
                    surface.CloseApproval();
                    answer.TrySetResult(ApprovalConfirmation.SellAtMinimum);
                });
            // Unlike RequestAsync, this does not set current, so a later RetryAsync still targets
            // the last credential prompt.
            opened = surface;
            surface.OpenApproval(prompt);
        });
        return answer.Task;
    }

    /// <summary>
    /// For example, if the first factory returns null and the second returns a surface, the second
    /// one is used. If all of them return null, the result is null.
    /// </summary>
    private IApprovalSurface? Surface()
    {
        foreach (var surfaceOf in surfaces)
        {
            var surface = surfaceOf();
            if (surface is not null)
                return surface;
        }
        return null;
    }

    private static void Marshal(Action action)
    {
        // When the caller is already on the UI thread the action runs inline, so the prompt opens
        // before RequestAsync returns its task.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    private sealed class Session
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters from running inline inside TrySetResult on
        /// the UI thread. The setter lets RetryAsync replace the source.
        /// </summary>
        public TaskCompletionSource<ApprovalCredential?> Answer { get; set; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public ApprovalPromptViewModel? Prompt { get; set; }
        public IApprovalSurface? Surface { get; set; }
    }
}
