/*
 * Fields of one khata_document row, as QueueKhata inserts them.
 */
namespace TalroVia.Persistence.Sales;

internal readonly record struct KhataDocumentRoot(Guid Uid, Guid CustomerUid, int EntryType, Guid? ReversesUid,
    string DocumentNumber, DateOnly BusinessDay);
