/*
 * Writes the business profile and audits it, requiring at least a legal or a trading name. If a
 * held profile already has a non-blank name and either name changes (trimmed, case-sensitive), the
 * actor must also hold the business-name permission. Without that permission, a refusal is audited
 * and nothing is written. A save writes one audit entry with the old and new names, and a second
 * only when the trimmed sector differs.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Settings;

/// <summary>Sets the shop's profile and its business type.</summary>
/// <remarks>Renaming a business that already has a name takes its own permission.</remarks>
public sealed class SaveBusinessProfileOperation : GuardedOperation<BusinessProfile, BusinessConfigOutcome>
{
    private readonly IBusinessProfileStore profiles;

    /// <summary>The profile store.</summary>
    internal SaveBusinessProfileOperation(
        IBusinessProfileStore profiles,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.profiles = profiles;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    /// <inheritdoc />
    protected override async Task<BusinessConfigOutcome> ExecuteAsync(UserActor actor, BusinessProfile request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Either name alone is enough. Both blank or whitespace returns NameRequired before the
        // store is read.
        if (string.IsNullOrWhiteSpace(request.LegalName) && string.IsNullOrWhiteSpace(request.TradingName))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, Guid.Empty);
        }

        // A null result means no profile is held, so the first save never needs the rename
        // permission. A held profile whose names are both blank is treated the same way.
        BusinessProfile? before = profiles.Read();
        // With a held trading name of "Corner Shop", a request of "Corner Shop " passes SameName
        // and needs no extra permission. A request of "Corner Shop Ltd" counts as a rename.
        if (before is not null
            && (before.TradingName.Trim().Length > 0 || before.LegalName.Trim().Length > 0)
            && !(SameName(before.TradingName, request.TradingName) && SameName(before.LegalName, request.LegalName)))
        {
            // Renaming takes its own permission on top of `settings.manage`;
            // a refusal is audited.
            if (!actor.Permissions.Has(Permissions.SettingsBusinessName))
            {
                // The refusal entry has no entity uid and records the held and requested names
                // through NameOf.
                await AuditAsync(
                        actor,
                        AuditAction.BusinessRenameRefused,
                        AuditEntityType.Setting,
                        null,
                        before: AuditValue.FromText(NameOf(before)),
                        after: AuditValue.FromText(NameOf(request)),
                        cancellationToken)
                    .ConfigureAwait(false);
                return new BusinessConfigOutcome(BusinessConfigVerdict.NameNotPermitted, Guid.Empty);
            }
        }

        // The profile is written before any audit entry, so a failing audit writer leaves the new
        // profile in place.
        profiles.Write(request);

        await AuditAsync(
                actor,
                AuditAction.SettingChanged,
                AuditEntityType.Setting,
                null,
                before: before is null ? AuditValue.Absent : AuditValue.FromText(NameOf(before)),
                after: AuditValue.FromText(NameOf(request)),
                cancellationToken)
            .ConfigureAwait(false);

        // A change of business type gets its own audit line.
        string held = before?.Sector?.Trim() ?? string.Empty;
        // A null sector on either side counts as empty, so going from null to "" writes no
        // business-type entry. Going from "retail" to "grocery" writes "business_type=retail" then
        // "business_type=grocery".
        string requested = request.Sector?.Trim() ?? string.Empty;
        if (!string.Equals(held, requested, StringComparison.Ordinal))
        {
            await AuditAsync(
                    actor,
                    AuditAction.SettingChanged,
                    AuditEntityType.Setting,
                    null,
                    before: AuditValue.FromText("business_type=" + held),
                    after: AuditValue.FromText("business_type=" + requested),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Applied carries an empty uid, as no entity was created.
        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, Guid.Empty);
    }

    /// <summary>A profile's name, for an audit entry — legal name if there is one, else trading.</summary>
    private static string NameOf(BusinessProfile profile)
        => string.IsNullOrWhiteSpace(profile.LegalName) ? profile.TradingName : profile.LegalName;

    /// <summary>Whether a name is unchanged between the held profile and what's asked.</summary>
    private static bool SameName(string held, string requested) => string.Equals(held.Trim(), requested.Trim(), StringComparison.Ordinal);
}
