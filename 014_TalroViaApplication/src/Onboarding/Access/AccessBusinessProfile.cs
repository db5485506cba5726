namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Domain.Tax;

/// <summary>The seller’s basic business profile, captured ONCE on the self-service form. It flows through to
/// both <c>Shop</c> and its captive first <c>Company</c>.</summary>
/// <param name="Name">The business name.</param>
/// <param name="OwnerName">The owner’s name.</param>
/// <param name="City">The city.</param>
/// <param name="Address">The optional street address (<see langword="null"/> when not supplied).</param>
/// <param name="MobileE164">The Iraqi mobile number, normalised to E.164 (e.g. <c>+9647XXXXXXXX</c>).</param>
/// <param name="TaxRegistration">The seller’s OWN Iraqi tax registration (<c>INoob-082</c>), or <see langword="null"/>
/// when not supplied IN FULL. Never derived — broker IDs and the broker account are deliberately absent. Feeds the
/// captive first <c>Company</c>’s own registration columns, and through the effective-registration chain any
/// <c>ILedgerEntity.TaxRegistration</c> override and per-shop additions.</param>
public sealed record AccessBusinessProfile(
    string Name,
    string OwnerName,
    string City,
    string Address,
    string MobileE164,
    TaxRegistration? TaxRegistration);
