namespace TalroVia.Application.Procurement;

/// <summary>
/// What the supplier screen fills a form with and types back: flat, plain-text fields, ready to
/// type into one place.
/// </summary>
public sealed record SaveSupplier(
    Guid Uid,
    string Code,
    string Name,
    string? NameUrdu,
    string? CompanyName,
    string? ContactPerson,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? Ntn,
    string? Strn,
    int PaymentTermsDays,
    long CreditLimitScaledUnits,
    string? Note);
