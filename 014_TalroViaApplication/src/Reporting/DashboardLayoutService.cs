using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Reads and writes the dashboard layout. Read is synchronous and touches
/// no data; ordering the widgets is not a query.
///
/// <para><b>Saving routes two ways</b>, and the branch is the same reason
/// personal preferences do not go through the administration: a write for
/// the calling user themselves is their own voice and is decided by
/// actor rather than by permission (<c>settings.manage</c> governs whose
/// preference you change, and an owner who cannot order their own
/// dashboard is the lockout that rule exists to refuse). Every other
/// write goes through <see cref="SettingsAdministration.ChangeAsync"/>.</para>
///
/// <para>Saving an empty layout - every widget hidden - is not refused
/// here: the four core widgets cannot be hidden at all
/// (<see cref="DashboardLayout.SetVisible"/>), so a layout with nothing
/// visible is unreachable through the supported surface.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class DashboardLayoutService
{
    private readonly SettingsService settings;
    private readonly SettingsAdministration administration;

    public DashboardLayoutService(SettingsService settings, SettingsAdministration administration)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.administration = administration ?? throw new ArgumentNullException(nameof(administration));
    }

    /// <summary>The effective layout at the given resolution context.</summary>
    public DashboardLayout Read(SettingScopeContext context)
    {
        var resolved = settings.Effective(SettingsCatalog.DashboardLayout, context);
        return DashboardLayout.Parse(resolved.Value);
    }

    /// <summary>
    /// Stores a new layout for the given context's user. See the class
    /// summary for the routing rule. Returns the verdict together with the
    /// layout the caller should show from now on.
    /// </summary>
    public async Task<DashboardLayoutSave> SaveAsync(
        UserActor actor,
        SettingScopeContext context,
        IReadOnlyList<DashboardWidget> arrangedOrder,
        IReadOnlySet<DashboardWidget> arrangedHidden,
        IReadOnlySet<DashboardWidget> arrangeable,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(arrangedOrder);
        ArgumentNullException.ThrowIfNull(arrangedHidden);
        ArgumentNullException.ThrowIfNull(arrangeable);

        // Read first, so every outcome, including a missing user, can hand back a layout to show.
        var stored = Read(context);
        // A context with no user has no per-user key to write to.
        if (context.UserUid is not { } targetUid)
        {
            return new DashboardLayoutSave(DashboardLayoutSaveVerdict.NoUser, stored);
        }

        // The merge works over the effective layout, so a layout that came from a wider scope
        // becomes the base of the user's own copy.
        var merged = stored.MergeFrom(arrangedOrder, arrangedHidden, arrangeable);
        var text = merged.Serialise();

        var writingKey = new SettingKey(SettingsCatalog.DashboardLayout.Id, SettingScope.User, targetUid);
        // A value at the user scope that is not text, or no value at all, does not count as an
        // echo, and the save goes ahead.
        if (settings.StoredAt(writingKey) is { Kind: SettingValueKind.Text } stagedAtWritingScope
            && string.Equals(stagedAtWritingScope.Text, text, StringComparison.Ordinal))
        {
            // Echoes don't cost a store write or an audit row. Compare at
            // the writing scope rather than the effective value.
            return new DashboardLayoutSave(DashboardLayoutSaveVerdict.NoChange, stored);
        }

        // Writing the caller's own layout goes straight to the store with no permission check;
        // every other user's layout goes through the administration below.
        if (targetUid == actor.UserUid)
        {
            var wroteOwn = settings.SetOwnPreference(
                actor.UserUid,
                SettingsCatalog.DashboardLayout,
                text);
            // A refused write returns the stored layout so that the screen does not show a shape
            // that was never saved.
            return wroteOwn
                ? new DashboardLayoutSave(DashboardLayoutSaveVerdict.Saved, merged)
                : new DashboardLayoutSave(DashboardLayoutSaveVerdict.Refused, stored);
        }

        // The value is never null here, so the text replaces what is stored for the target user
        // rather than resetting it.
        var outcome = await administration.ChangeAsync(
            actor,
            new SettingChange(
                SettingsCatalog.DashboardLayout.Id,
                SettingScope.User,
                targetUid,
                new SettingValue?(SettingValue.FromText(text))),
            cancellationToken).ConfigureAwait(false);

        // Result is read only when the guard reports Executed. Any verdict not mapped here, from
        // either layer, becomes Refused and keeps the stored layout.
        return outcome.Verdict switch
        {
            GuardVerdict.Executed => outcome.Result!.Verdict switch
            {
                SettingChangeVerdict.Applied => new DashboardLayoutSave(DashboardLayoutSaveVerdict.Saved, merged),
                SettingChangeVerdict.NoChange => new DashboardLayoutSave(DashboardLayoutSaveVerdict.NoChange, stored),
                _ => new DashboardLayoutSave(DashboardLayoutSaveVerdict.Refused, stored)
            },
            GuardVerdict.PermissionDenied => new DashboardLayoutSave(DashboardLayoutSaveVerdict.PermissionDenied, stored),
            _ => new DashboardLayoutSave(DashboardLayoutSaveVerdict.Refused, stored)
        };
    }
}
