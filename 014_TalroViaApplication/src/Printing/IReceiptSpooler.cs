namespace TalroVia.Application.Printing;

/// <summary>
/// Queues a receipt to print, and queues a drawer pulse that rides with it.
/// <para>
/// This is the whole sale-integration surface. A sale calls these after it is complete and already
/// durable in the spool; the queue has its own database, so sale persistence never waits on a
/// receipt printer's outcome and a printing failure can never roll back a sale.
/// </para>
/// </summary>
public interface IReceiptSpooler
{
    /// <summary>
    /// Resolves the printer, renders the receipt in its own language, and stores it. Synchronous
    /// and transport-free - no receipt-printer IO happens on the caller's thread.
    /// </summary>
    PrintTicket Enqueue(ReceiptDocument document, bool openDrawer);

    /// <summary>
    /// Queues a drawer pulse on its own for a receipt already spooled, when the sale's kick could
    /// not be sent at the moment of payment.
    /// <para>
    /// The receipt is never reopened or reprinted for this. The spool is append-only by design,
    /// so "the drawer did not open" is answered by a second job whose whole payload is the kick -
    /// the same record the reprint already under way produced, no parallel delivery mechanism -
    /// and only a still-pending printer question is asked over again. A receipt declined after a
    /// paper tear-off, or one nobody asked about, is never printed again for a wrong guess at the
    /// drawer; the shopkeeper meets a pending prompt on that receipt instead.
    /// </para>
    /// </summary>
    PrintTicket? EnqueueDrawerKick(Guid documentUid, string businessNumber);
}
