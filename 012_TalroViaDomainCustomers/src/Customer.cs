using TalroVia.Core.Auditing;

namespace TalroVia.Domain.Customers;

/// <summary>
/// A *person* who buys. One row in a tenant database; soft-deleted, never truly erased, because
/// <c>SaleHead.CustomerUid</c> may point here forever and a sale is an accounting fact. It carries
/// <b>no balance</b> — the balance is a fold over <c>party_ledger_lines</c>.
///
/// <para><b>Two names, one identity.</b> <see cref="Name"/> is the English shape (FTS-indexed);
/// <see cref="NameUrdu"/> is the Urdu one. They are <i>the same customer typed twice</i> — so a
/// person has both names or one.
/// </para>
///
/// <para><b>People change their minds.</b> Phone lines are a list
/// (<see cref="CustomerPhone"/>); here we only ever get the <i>primary</i> — the number the
/// operator sees first and the one a delivery call would ring.</para>
///
/// <para>Addresses (01 FR.10) are an <c>IReadOnlyList</c> too: a customer has a home and a
/// business, and <b>zero</b> addresses is not an edge case. The POS works with zero.</para>
///
/// <para><b>Name length (01 FR.10).</b> Not checked here — the storage column carries the bound.</para>
/// </summary>
public sealed record Customer(
    Guid Uid,                                 // Party.Uid
    string Code,                              // the cashier's scan / walk-in identity
    string Name,                              // English — accounting and search key
    string NameUrdu,                          // Urdu — localisation and display
    IReadOnlyList<CustomerPhone> Phones,
    IReadOnlyList<CustomerAddress> Addresses,
    string Email,
    string Cnic,
    string Ntn,
    Guid? GroupUid,                           // CustomerGroup · null = ungrouped
    Guid? PriceListUid,                       // PriceList      · null = retail (01 FR.12, 03 track 07)
    string Note,                              // 04 FR.7 — what the till prints under the name
    bool IsCreditBlocked,                     // 04 FR.6 — the hard stop
    bool IsWalkIn,                            // 04 FR.8 — the single anonymous account
    CreditTerms Credit,                       // 04 FR.6
    CustomerStatus Status = CustomerStatus.Active)
{
    /// <summary>
    /// The walk-in account's display name (04 FR.8).
    /// </summary>
    public const string WalkInName = "Walk-in";

    /// <summary>The number to show and to dial — the <c>IsPrimary</c> line.</summary>
    /// <remarks>
    /// Null when there are no numbers. Falls back to the first line when no primary line with
    /// typed text is found.
    /// </remarks>
    public CustomerPhone? PrimaryPhone =>
        Phones.Count == 0
            ? null
            : Phones.FirstOrDefault(phone => phone.IsPrimary) is { Typed.Length: > 0 } primary
                ? primary
                : Phones[0];

    /// <summary>Whether there is a note to print under the name.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>Whether the cashier should be reminded this person is gone.</summary>
    public bool IsArchived => Status == CustomerStatus.Archived;

    /// <summary>
    /// The credit terms as the till actually applies them — the per-customer blocking switch
    /// folded in, so no caller has to remember to look at <see cref="IsCreditBlocked"/> too.
    /// </summary>
    public CreditTerms EffectiveCredit =>
        // A copy of Credit with the switch set, so the record's own Credit is left untouched. The
        // switch overwrites whatever Credit already held, so a false IsCreditBlocked also clears a
        // block carried in the terms themselves.
        Credit with { IsManuallyBlocked = IsCreditBlocked };

    /// <summary>
    /// Whether the row <i>means</i> a customer. A blank name <b>and</b> no phone is the only
    /// shape that fails — a name or any phone number is enough.
    /// </summary>
    /// <remarks>
    /// The single definition every boundary applies — the edit dialog checks it before saving,
    /// the service before recording, and the row reader before it builds the value.
    /// </remarks>
    public bool IsNameable =>
        Name.Trim().Length > 0
        || NameUrdu.Trim().Length > 0
        || System.Linq.Enumerable.Any(Phones, phone => phone.Typed.Trim().Length > 0);
}
