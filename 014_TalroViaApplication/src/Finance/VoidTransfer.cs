namespace TalroVia.Application.Finance;

/// <summary>
/// VoidTransfer: the request to void a recorded transfer, with the reason given.
/// </summary>
public readonly record struct VoidTransfer(
    Guid TransferUid,
    String Reason);
