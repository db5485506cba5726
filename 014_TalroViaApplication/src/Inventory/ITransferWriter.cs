using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The transfer document operations.
    /// </summary>
    [EditionFeature(Feature.StockTransfer)]
    public interface ITransferWriter
    {
        /// <summary>
        /// Records and dispatches a transfer in one operation.
        /// <paramref name="registerUid"/> is the till the document was made at.
        /// </summary>
        Task<TransferOutcome> DispatchAsync(Guid actorUid, Guid? registerUid,
            Guid inTransitLocationUid, NewTransfer request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Confirms a receipt of the transfer at its destination, in full or with loss.
        /// </summary>
        Task<TransferOutcome> ReceiveAsync(Guid actorUid, Guid? registerUid,
            StockTransfer transfer, TransferReceipt receipt,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Saves a transfer document without dispatching it; DispatchPreparedAsync sends it later.
        /// </summary>
        Task<TransferOutcome> CreateAsync(Guid actorUid, Guid? registerUid,
            NewTransferDocument request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Changes a transfer already saved; no till is recorded for an amendment.
        /// </summary>
        Task<TransferOutcome> AmendAsync(Guid actorUid, StockTransfer transfer,
            AmendTransfer request, CancellationToken cancellationToken = default);

        /// <summary>
        /// The reason is recorded with the cancellation.
        /// </summary>
        Task<TransferOutcome> CancelAsync(Guid actorUid, StockTransfer transfer,
            string reason, CancellationToken cancellationToken = default);

        /// <summary>
        /// ruleUid names the approval rule being met; null where none is named.
        /// </summary>
        Task<TransferOutcome> ApproveAsync(Guid approverUid, StockTransfer transfer,
            Guid? ruleUid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Dispatches a transfer that was saved earlier without dispatching.
        /// </summary>
        Task<TransferOutcome> DispatchPreparedAsync(Guid actorUid, Guid? registerUid,
            Guid inTransitLocationUid, StockTransfer transfer, DispatchPreparedTransfer request,
            Guid? approverUid, Guid? ruleUid, CancellationToken cancellationToken = default);
    }
}
