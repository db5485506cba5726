using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

/// <summary>
/// The result of saving a refund policy, and the policy in force after the attempt.
/// </summary>
public readonly record struct RefundPolicyOutcome(RefundPolicyVerdict Verdict, RefundPolicy Policy);

/// <summary>
/// The one guarded operation behind saving a shop's returns policy.
/// <para>
/// The store writes the policy's keys, and each stored row is then adopted by <see cref="SettingsService.AdoptStored"/>.
/// All three keys are announced at <see cref="SettingScope.Business"/>.
/// </para>
/// </summary>
public sealed class SaveRefundPolicyOperation : GuardedOperation<RefundPolicy, RefundPolicyOutcome>
{
    private readonly SettingsService settings;
    private readonly IRefundPolicyStore store;
    private readonly IRefundPolicySource source;

    /// <summary>Creates the operation.</summary>
    public SaveRefundPolicyOperation(
        SettingsService settings,
        IRefundPolicyStore store,
        IRefundPolicySource source,
        Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(source);
        this.settings = settings;
        this.store = store;
        this.source = source;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override Core.Auditing.AuditEntityType RefusedEntityType => Core.Auditing.AuditEntityType.Setting;

    /// <inheritdoc />
    protected override async Task<RefundPolicyOutcome> ExecuteAsync(UserActor actor, RefundPolicy request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var before = source.Current;

        // Store credit needs the StoreCredits module; switching it on while the edition omits the module is refused,
        // while turning credit off is always allowed.
        if (request.AllowStoreCredit && !before.AllowStoreCredit && !EditionFeatures.Has(Feature.StoreCredits))
        {
            return new RefundPolicyOutcome(RefundPolicyVerdict.StoreCreditNotInEdition, before);
        }

        // An expiry on a fixed date is never accepted as a default.
        if (request.DefaultExpiry.Kind == StoreCreditExpiryKind.OnDate)
        {
            return new RefundPolicyOutcome(RefundPolicyVerdict.ExpiryNotADefault, before);
        }

        // Compared only after the edition and expiry checks, so an unchanged policy that fails
        // them is still refused rather than reported as no change.
        if (request == before)
        {
            return new RefundPolicyOutcome(RefundPolicyVerdict.NoChange, before);
        }

        // The deciding flag is handed to the store only when the request changes it.
        var deciding = request.AllowStoreCredit == before.AllowStoreCredit ? null : (bool?)request.AllowStoreCredit;

        // Each row the store returns is adopted in turn, so the in-memory settings match the
        // stored policy before the audit entry is written.
        foreach (var written in store.Save(request, deciding))
        {
            settings.AdoptStored(written);
        }

        // The audit entry holds the whole policy before and after, as text, not one entry per key.
        await AuditAsync(actor, Core.Auditing.AuditAction.SettingChanged, Core.Auditing.AuditEntityType.Setting,
            null, Core.Auditing.AuditValue.FromText(Describe(before)), Core.Auditing.AuditValue.FromText(Describe(request)), cancellationToken).ConfigureAwait(false);

        // Listeners are told of the three changed keys now.
        settings.Announce(SettingsCatalog.ReturnsAllowMoneyBack, SettingScope.Business, Guid.Empty, false);
        settings.Announce(SettingsCatalog.ReturnsAllowStoreCredit, SettingScope.Business, Guid.Empty, false);
        settings.Announce(SettingsCatalog.ReturnsDefaultExpiry, SettingScope.Business, Guid.Empty, false);

        return new RefundPolicyOutcome(RefundPolicyVerdict.Applied, request);
    }

    private static string Describe(RefundPolicy policy)
    {
        // The settings' own keys and tokens, as a reviewer reads them back as the consequence of the save.
        return FormattableString.Invariant(
            $"returns.allow_money_back={policy.AllowMoneyBack}, returns.allow_store_credit={policy.AllowStoreCredit}, returns.default_expiry={policy.DefaultExpiry.Token}");
    }
}
