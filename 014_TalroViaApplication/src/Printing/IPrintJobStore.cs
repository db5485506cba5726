namespace TalroVia.Application.Printing;

/// <summary>
/// The durable queue of receipts that have not yet printed.
/// <para>
/// <see cref="Enqueue"/> is called before the receipt is returned to the caller, so by the time a sale reports success its
/// receipt is safe - a device losing power between completing and printing loses no sale and costs no shopkeeper an argument.
/// </para>
/// </summary>
public interface IPrintJobStore
{
    /// <summary>Persists a job that has not been printed. The payload is stored as given; nothing is re-read from the database at print time.</summary>
    void Enqueue(PrintJob job);

    /// <summary>Jobs that still need to print, oldest first. A job that cannot print stays here, so closing the program merely pauses printing rather than discarding a receipt.</summary>
    IReadOnlyList<PrintJob> Pending();

    /// <summary>Looks a job up by identifier. Null when it does not exist.</summary>
    PrintJob? Find(Guid uid);

    /// <summary>Records the outcome of an attempt.</summary>
    void Record(Guid uid, PrintJobState state, PrintFailureReason reason, string detail);
}
