using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Everything caller injects into <see cref="MoneyTransfersViewModel"/>.</summary>
/// <param name="Statements">The statement read — the account drill-down's only data source.</param>
/// <param name="Formatter">A refusal can name the offending account through this
/// seam.</param>
public sealed record MoneyTransfersServices(
    ViewMoneyTransfersOperation List,
    MoveMoneyOperation Move,
    VoidTransferOperation Void,
    ViewMoneyAccountsOperation Accounts,
    ViewAccountStatementOperation Statements,
    IActorSource Actors,
    IPermissionSet Permissions,
    IWriteOwnershipQuery WriteOwnership,
    IIdGenerator Ids,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    System.Func<System.DateTimeOffset> Now,
    System.Func<System.DateOnly> Today,
    Currency Currency)
{
    /// <summary>
    /// Until the first refresh completes, the node reports itself as Solo.
    /// </summary>
    private CoordinatorStanding standing = CoordinatorStanding.Solo;

    /// <summary>Status notifications; absent renders nothing, raises
    /// nothing.</summary>
    public INotifier? Notifier { get; init; }

    /// <summary>The dialog confirms an abandoned movement before
    /// discarding it.</summary>
    public DraftLeaveGuard? DraftLeave { get; init; }

    /// <summary>
    /// Optional like the other init-only members; it may be absent.
    /// </summary>
    public IFundsGuidance? FundsGuidance { get; init; }

    /// <summary>The response-time policy sample; optional.</summary>
    public System.Func<BelowZeroPolicy>? PolicyNow { get; init; }

    /// <summary>
    /// Asks the manager whether a transfer may take an account below zero. Without a guidance service
    /// the answer is Back, so nothing moves.
    /// </summary>
    public async Task<FundsAnswer> DecideFundsWith(string accountName, Money amount, CancellationToken cancellationToken = default)
    {
        if (FundsGuidance is not { } guidance) return FundsAnswer.Back;
        return await guidance.AskAsync(
            new FundsShortfall(accountName, null, amount, string.Empty, null, IsTill: false, FundsOffer.PayAnyway),
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>The last read write-ownership standing of this node.</summary>
    public CoordinatorStanding Standing => Volatile.Read(in standing);

    /// <summary>
    /// Callers re-run this to update Standing; overlapping calls race and the last one to finish
    /// wins.
    /// </summary>
    public async Task RefreshStandingAsync(CancellationToken cancellationToken = default)
    {
        // The standing is read off the calling thread and may be cancelled; when it throws or is
        // cancelled, the stored standing keeps its previous value.
        CoordinatorStanding read = await OffThreadStanding.ReadAsync(WriteOwnership, cancellationToken).ConfigureAwait(false);
        // A volatile write pairs with the volatile read in Standing, so a reader on another thread
        // sees the freshly read value rather than a stale cached one.
        Volatile.Write(ref standing, read);
    }
}

/// <summary>One transfer in the history list.</summary>
/// <param name="Uid">The command/void surface's one handle.</param>
public sealed record TransferRowViewModel(
    System.Guid Uid,
    string Number,
    string When,
    string From,
    string To,
    string Note,
    string By,
    string Fee,
    string Amount,
    string StatusText,
    bool IsStruck)
{
    /// <summary>Any superseding entry (a voiding) — colour is never the
    /// only carrier.</summary>
    public bool HasStatus => StatusText.Length > 0;

    /// <summary>Whether the row carries a note to show.</summary>
    public bool HasNote => Note.Length > 0;
}
