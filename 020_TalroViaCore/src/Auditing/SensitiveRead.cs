namespace TalroVia.Core.Auditing;

/// <summary>A read that the store records when asked for.</summary>
public enum SensitiveReadKind
{
    /// <summary>
    /// A customer's running balance with the store, read in full.
    /// </summary>
    CustomerLedger = 1,

    /// <summary>A figure from which gross profit is computed, which no cashier's role may ask for.</summary>
    CostOrProfit = 2,

    /// <summary>A full unmasked form of a stored personal value.</summary>
    PersonalData = 3,

    /// <summary>A gateway or exchange identifier, which no role may read back once it is stored.</summary>
    Credential = 4,

    /// <summary>An export that goes outside the device, including the query that produced it.</summary>
    Export = 5,

    /// <summary>Reading the log itself, since an audit view is a sensitive action in its own right.</summary>
    AuditLogExport = 6,

    /// <summary>A per-employee rollup of unexplained stock shrinkage (hygiene finding #18). Reading it
    /// is a sensitive action in its own right — it is a count of a named person's losses, not a
    /// figure travelling under a neutral heading like a running total.</summary>
    StaffPerformance = 7,

    /// <summary>A per-employee analytical total of completed sales (hygiene finding #18). Unlike
    /// <see cref="StaffPerformance"/> this names no concern about loss, but it still rolls the
    /// log up by a named person rather than travelling under a neutral heading, so reading it
    /// is audited at the same strength.</summary>
    StaffSales = 8,

    /// <summary>Someone's monthly pay rate or last month's pay-slip — a wage, not an activity
    /// count, so the strongest disclosure tier this store keeps (hygiene finding #18).</summary>
    StaffPay = 9,
}

/// <summary>
/// Describes one sensitive read before it happens; the kind decides the recorded action, so a
/// caller cannot pick a mismatched one.
/// </summary>
public sealed record SensitiveRead(
    SensitiveReadKind Kind,
    Guid ActorUid,
    Guid BranchUid,
    AuditEntityType EntityType,
    Guid? EntityUid)
{
    /// <summary>
    /// Optional; null when the read did not happen at a till.
    /// </summary>
    public Guid? RegisterUid { get; init; }
    /// <summary>
    /// Defaults to Unknown rather than Offline, so a caller that never set it records no false
    /// claim about connectivity.
    /// </summary>
    public AuditOnlineState OnlineState { get; init; } = AuditOnlineState.Unknown;
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Builds the event from the read; the action always comes from the kind and is never supplied
    /// separately.
    /// </summary>
    public AuditEvent ToEvent() => new()
    {
        Action = ActionOf(Kind),
        EntityType = EntityType,
        EntityUid = EntityUid,
        ActorUid = ActorUid,
        BranchUid = BranchUid,
        RegisterUid = RegisterUid,
        OnlineState = OnlineState,
        Reason = Reason,
    };

    /// <summary>
    /// Every kind maps to exactly one action. A new kind added without a line here throws at the
    /// first read of that kind, before anything is shown.
    /// </summary>
    private static AuditAction ActionOf(SensitiveReadKind kind) => kind switch
    {
        SensitiveReadKind.CustomerLedger => AuditAction.CustomerLedgerViewed,
        SensitiveReadKind.CostOrProfit => AuditAction.CostOrProfitViewed,
        SensitiveReadKind.PersonalData => AuditAction.PersonalDataRevealed,
        SensitiveReadKind.Credential => AuditAction.IntegrationCredentialViewed,
        SensitiveReadKind.Export => AuditAction.DataExported,
        SensitiveReadKind.AuditLogExport => AuditAction.AuditLogExported,
        SensitiveReadKind.StaffPerformance => AuditAction.StaffShrinkageReportViewed,
        SensitiveReadKind.StaffSales => AuditAction.StaffSalesReportViewed,
        SensitiveReadKind.StaffPay => AuditAction.StaffPayViewed,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "No audit action is mapped for this sensitive-read kind."),
    };
}
