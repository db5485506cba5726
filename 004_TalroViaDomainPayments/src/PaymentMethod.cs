namespace TalroVia.Domain.Payments;

/// <summary>
/// One way the customer pays a bill.
///
/// It is a custom object: a merchant sees <see cref="CustomName"/> and their
/// own <see cref="Code"/>, which default to the built-in catalogue and can each
/// be renamed or overridden.
///
/// What a payment method DOES - drawer or account, change or no change,
/// over-tender, reference - is <see cref="Behaviour"/>, taken from the
/// method's own class and owned here rather than re-derived. <see cref="HoldsMoney"/> stays
/// as the convenience the cash-up report reads, and it is what separates drawer
/// and card money from the rest.
/// </summary>
public sealed record PaymentMethod
{
    public required Guid Uid { get; init; }

    /// <summary>Short code, e.g. CASH. Defaults to the catalogue entry's code.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Key into Core I18n. The canonical English name lives there;
    /// <see cref="CustomName"/> overrides it for display.
    /// </summary>
    public string NameKey { get; init; } = string.Empty;

    /// <summary>
    /// Operator-chosen display name. Empty means "use the default".
    /// </summary>
    public string CustomName { get; init; } = string.Empty;

    /// <summary>
    /// Reporting and rules class. Set once, by the designer; the operator does
    /// not pick it per payment, because the class decides how the cash-up
    /// counts the money.
    /// </summary>
    public required PaymentBehaviourClass BehaviourClass { get; init; }

    /// <summary>
    /// What a tender using this method may do. A field rather than a method
    /// hanging off <see cref="BehaviourClass"/>, because defaulting and
    /// overriding are the same read: when the designer has set nothing, the
    /// user gets the class defaults, so the superset the class implies is
    /// already here and no tender has to be checked against a bool that
    /// predates it.
    /// </summary>
    public required PaymentMethodBehaviour Behaviour { get; init; }

    /// <summary>
    /// Builds a behaviour from the class defaults alone; a method created with this result reports
    /// OverridesClassDefaults as false until a flag is changed.
    /// </summary>
    public static PaymentMethodBehaviour WithClassDefaults(
        PaymentBehaviourClass behaviourClass) =>
        PaymentMethodBehaviour.ForClass(behaviourClass);

    /// <summary>
    /// The classifier a posting engine switches on.
    /// </summary>
    public int AccountCode { get; init; }

    /// <summary>
    /// The real ledger account this method posts to. Null when the method does
    /// not move money on its own and is settled inside another's posting.
    /// </summary>
    public Guid? AccountUid { get; init; }

    /// <summary>Display name captured at creation; not authoritative.</summary>
    public string AccountName { get; init; } = string.Empty;

    /// <summary>
    /// Whether this method puts customer money somewhere the cashier counts:
    /// a drawer (Cash) or a bank account (BankCard).
    /// </summary>
    public bool HoldsMoney => BehaviourClass is
        PaymentBehaviourClass.Cash or
        PaymentBehaviourClass.BankCard;

    /// <summary>
    /// A plain flag with no default; nothing in this record consults it when deciding selection or
    /// behaviour.
    /// </summary>
    public bool RequiresApproval { get; init; }

    /// <summary>The merchant-chosen surcharge rule reference. Not computed here.</summary>
    public string SurchargeRule { get; init; } = NoSurcharge;

    /// <summary>
    /// Ordering key only; duplicates are not rejected here, so ties fall to whatever order the
    /// caller's sort keeps.
    /// </summary>
    public int DisplayOrder { get; init; }

    public string ShortcutToken { get; init; } = string.Empty;

    /// <summary>
    /// New methods start enabled, so a method is selectable unless it is explicitly disabled or
    /// archived.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public bool IsArchived { get; init; }

    /// <summary>
    /// Defaults to an empty list, never null, so readers such as FirstMissing can enumerate it
    /// without a null check.
    /// </summary>
    public IReadOnlyList<PaymentReferenceField> ReferenceFields { get; init; } =
        Array.Empty<PaymentReferenceField>();

    /// <summary>
    /// Both flags must agree: an archived method stays out of selection even if IsEnabled is set
    /// back to true.
    /// </summary>
    public bool IsSelectable => IsEnabled && !IsArchived;

    /// <summary>The value meaning "no surcharge applies".</summary>
    public const string NoSurcharge = "none";

    /// <summary>
    /// Whether a bill tendered in this method may return change.
    ///
    /// A field rather than a method hanging off the class, because defaulting
    /// is only correct while nothing can diverge: the moment change was
    /// computed from the class, designating a method as permitting change
    /// would have had no effect, and the first customer through it would have
    /// been handed back the amount "unchanged" was supposed to absorb.
    /// </summary>
    public bool PermitsChange => Behaviour.PermitsChange;

    /// <summary>
    /// Whether the behaviour in force differs from what the class would have
    /// given. The cash-up shows this - a restriction hiding inside a method's
    /// own configuration is exactly what a reconciling system keeps losing.
    /// </summary>
    public bool OverridesClassDefaults =>
        Behaviour != PaymentMethodBehaviour.ForClass(BehaviourClass);

    /// <summary>
    /// Retire a method without deleting it. Historical tenders still reference
    /// its uid, so it must survive - but retiring removes it from selection.
    /// A record type makes this a copy, which is exactly what the designer's
    /// archive already does to the stored row.
    /// </summary>
    public PaymentMethod Archive() => this with { IsArchived = true, IsEnabled = false };

    /// <summary>
    /// Clears only the archive flag; IsEnabled stays false from Archive, so a restored method is
    /// still not selectable until it is re-enabled.
    /// </summary>
    public PaymentMethod Restore() => this with { IsArchived = false };
}
