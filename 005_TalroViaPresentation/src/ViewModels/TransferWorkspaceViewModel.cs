/*
 * Groups the inventory transfer actions a page can run. Each action is a delegate that takes the
 * acting user, a request and a cancellation token, and asynchronously returns a guarded outcome. A
 * separate record previews whether approval is required.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The delegates are supplied at construction, so the page calls whatever implementations are
/// passed in.
/// </summary>
[EditionFeature(Feature.InventoryTransfers)]
public sealed record TransferPageOperations(
    Func<UserActor, TransferListRequest, CancellationToken, Task<GuardedOutcome<IReadOnlyList<StockTransfer>>>> List,
    Func<UserActor, NewTransferDocument, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Create,
    Func<UserActor, AmendTransfer, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Amend,
    Func<UserActor, CancelTransfer, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Cancel,
    Func<UserActor, ApproveTransfer, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Approve,
    Func<UserActor, NewTransfer, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> SendNow,
    Func<UserActor, DispatchPreparedTransfer, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Dispatch,
    Func<UserActor, TransferReceipt, CancellationToken, Task<GuardedOutcome<TransferOutcome>>> Receive);

/// <summary>
/// RuleUid is null unless a value is given.
/// </summary>
[EditionFeature(Feature.InventoryTransfers)]
public readonly record struct TransferApprovalPreview(
    bool Required,
    TalroVia.Core.Monetary.Money Value,
    Guid? RuleUid = null);
