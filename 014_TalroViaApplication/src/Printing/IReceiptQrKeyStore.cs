namespace TalroVia.Application.Printing;

/// <summary>
/// The database's signing keys, for the program's operational code.
/// <para>
/// Unlike the payment-card secret this is not per-device configuration: it is a property of the database, because a receipt's
/// QR identifies a shop and a shop spans devices. Reading whichever key is current rather than caching one at startup is what
/// lets a rotation take effect while programs are running, which is the same rule the edition's customer-facing builds follow.
/// </para>
/// </summary>
public interface IReceiptQrKeyStore
{
    /// <summary>The key new receipts are signed with. Generated and stored on first use.</summary>
    ReceiptQrKey Current();

    /// <summary>Every key this database has held, current one first. All of them are accepted for verification, which is what keeps receipts already printed readable after a rotation.</summary>
    IReadOnlyList<ReceiptQrKey> All();
}
