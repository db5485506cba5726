namespace TalroVia.Application.Security;

/// <summary>
/// Asks a manager to authorize an override — the cross-layer seam behind which the
/// presentation layer renders the override dialog and collects the credentials
/// (the application layer depends on interfaces, the presentation binary
/// provides them).
/// </summary>
/// <remarks>
/// The credential's secret is the caller's to clear: the implementation hands it to the
/// <see cref="AuthenticateOverriderUseCase"/> (which scrubs the memory itself once the PIN is
/// transferred to the security database) and never keeps or logs the typed secret. A
/// back-out — the dialog cancelled — reports as null: the caller rejects the attempt and
/// changes nothing.
/// </remarks>
public interface IApprovalPrompt
{
    /// <summary>
    /// Null means the prompt was backed out; the caller must reject the attempt and change nothing.
    /// </summary>
    Task<ApprovalCredential?> RequestAsync(ApprovalRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether a retry prompt after a failed attempt remembers the attempt's
    /// sign-in type and the people the prompt covers (a pick-list prompt), or
    /// asks again from scratch (a dialog that renders its own people).
    /// </summary>
    bool CanRetry => false;

    /// <summary>
    /// Asks again after a failed attempt, on surfaces that can. The retry variant exists
    /// because a persistent sign-in surface must not meet its caller's "close the drawer"
    /// with "Sign-in was cancelled". Null when the prompt was backed out, as
    /// <see cref="RequestAsync"/>; the default reports a back-out.
    /// </summary>
    Task<ApprovalCredential?> RetryAsync(ApprovalRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<ApprovalCredential?>(null);

    /// <summary>
    /// Asks for confirmation with no protected person — the confirm-only alternative a
    /// policy that offers one ("plus confirm" when the minimum tier
    /// cannot perform the action) allows the approver to take. True when confirmed, false
    /// when declined, backed out or unavailable; the caller changes nothing on anything but
    /// True. The default declines: a surface that cannot confirm offers no alternative.
    /// </summary>
    Task<bool> ConfirmAsync(ApprovalRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>
    /// The confirm-only alternative as a confirmation outcome: the alternative taken when
    /// <see cref="ConfirmAsync"/> confirms, declined otherwise.
    /// </summary>
    async Task<ApprovalConfirmation> ConfirmWithAlternativeAsync(ApprovalRequest request, CancellationToken cancellationToken = default)
        => await ConfirmAsync(request, cancellationToken).ConfigureAwait(false)
            ? ApprovalConfirmation.SellAtMinimum
            : ApprovalConfirmation.Stopped;
}
