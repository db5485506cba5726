namespace TalroVia.Application.Parties;

/// <summary>
/// What is needed to mint a seller identity for a customer: one non-archived, non-walk-in customer
/// (identified by its uid, so a renamed customer still resolves to the same seller record), plus the
/// two things a supplier must hold that the customer may not yet: a CNIC and an address. Both travel
/// on this request because asking a customer to also be a seller is also the moment the CNIC is
/// asked — one dialog, one defining act. An empty CNIC is accepted only when the customer already
/// holds one.
/// </summary>
public readonly record struct BecomeSupplierRequest(
    Guid CustomerUid,
    string Cnic = "",
    string Address = "");
