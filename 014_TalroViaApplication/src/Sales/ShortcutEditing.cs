using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>What saving a shortcut change came to, for the settings screen to word.</summary>
public readonly record struct ShortcutEditResult(
    ShortcutEditOutcome Outcome,
    IReadOnlyList<ShortcutConflict>? Conflicts = null,
    IReadOnlyList<SalesCommand>? Rejected = null,
    Guid MethodUid = default);

/// <summary>
/// The settings workplace's step over the real operations: the named methods' key clears first, stopping at
/// the first refusal, then the shortcut profile save.
/// </summary>
public sealed class ShortcutEditing
{
    private readonly SaveShortcutProfileOperation save;
    private readonly IShortcutOverrideStore store;
    private readonly TalroVia.Application.Security.IActorSource actors;
    private readonly ShortcutMap map;
    private readonly SavePaymentMethodOperation? saveMethod;
    private readonly IPaymentMethodStore? methods;

    public ShortcutEditing(
        SaveShortcutProfileOperation save,
        IShortcutOverrideStore store,
        TalroVia.Application.Security.IActorSource actors,
        ShortcutMap map,
        SavePaymentMethodOperation? saveMethod = null,
        IPaymentMethodStore? methods = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(map);
        this.save = save;
        this.store = store;
        this.actors = actors;
        this.map = map;
        this.saveMethod = saveMethod;
        this.methods = methods;
    }

    public ShortcutMap Map => map;

    public IPermissionSet Permissions => actors.BeginActionAs().Permissions;

    /// <summary>Whether <paramref name="permissions"/> reach the settings-manage permission.</summary>
    public static bool MayEdit(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return permissions.Has(TalroVia.Application.Security.Permissions.SettingsManage);
    }

    /// <summary>Whether method shortcut keys can be cleared at this session's permissions.</summary>
    public bool MayClearMethodKeys(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return saveMethod is not null && methods is not null
            && permissions.Has(TalroVia.Application.Security.Permissions.FinanceAccountManage);
    }

    /// <summary>The shop-wide departures from the shipped profile, without role-specific ones.</summary>
    public IReadOnlyList<ShortcutOverride> ReadDepartures() =>
        [.. store.All().Where(each => each.RoleUid == Guid.Empty)];

    /// <summary>
    /// Methods named by <paramref name="clearMethodKeys"/> have their held keys cleared first; a refusal
    /// returns at once. Then <paramref name="departures"/> are saved against the shipped profile, and a clean
    /// save becomes the effective map at once.
    /// </summary>
    public async Task<ShortcutEditResult> SaveAsync(
        IReadOnlyList<ShortcutOverride> departures,
        IReadOnlyCollection<Guid> clearMethodKeys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(departures);
        ArgumentNullException.ThrowIfNull(clearMethodKeys);
        UserActor actor = actors.BeginActionAs();
        // Method keys are cleared before the profile save so a command may take a chord a method
        // gave up; a refusal returns before anything else is saved.
        if (clearMethodKeys.Count > 0)
        {
            ShortcutEditResult? keyClear = await ClearMethodKeysAsync(actor, clearMethodKeys, cancellationToken)
                .ConfigureAwait(true);
            // A non-null result means a clear was refused, and that outcome is returned as it
            // stands.
            if (keyClear is { } redo)
            {
                return redo;
            }
        }

        GuardedOutcome<ShortcutProfileOutcome> outcome = await save
            .InvokeAsync(actor, new ShortcutProfileChange(Guid.Empty, departures), cancellationToken)
            .ConfigureAwait(true);
        // Any guard verdict other than Executed is reported as not permitted, whatever the cause.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new ShortcutEditResult(ShortcutEditOutcome.NotPermitted);
        }

        switch (outcome.Result.Verdict)
        {
            case ShortcutProfileVerdict.Applied:
                // The map takes the shop-wide effective bindings only after an applied save, so a
                // refused save leaves the live map untouched.
                map.Adopt(ShortcutOverlay.EffectiveFor(Guid.Empty, departures));
                return new ShortcutEditResult(ShortcutEditOutcome.Saved);
            case ShortcutProfileVerdict.Unusable:
                return new ShortcutEditResult(ShortcutEditOutcome.Unusable, Rejected: outcome.Result.Unusable);
            default:
                return new ShortcutEditResult(ShortcutEditOutcome.Conflicts, Conflicts: outcome.Result.Conflicts);
        }
    }

    /// <summary>Clear each held shortcut-token method in <paramref name="uids"/>; stop at the first refusal.</summary>
    private async Task<ShortcutEditResult?> ClearMethodKeysAsync(
        UserActor actor,
        IReadOnlyCollection<Guid> uids,
        CancellationToken cancellationToken)
    {
        // Without the method operation and store no key can be cleared, so the first named method
        // is reported as refused; the caller only gets here with a non-empty collection.
        if (saveMethod is null || methods is null)
        {
            return new ShortcutEditResult(
                ShortcutEditOutcome.MethodKeyRefused,
                MethodUid: uids.First());
        }

        foreach (Guid uid in uids)
        {
            PaymentMethod? existing = methods.List().FirstOrDefault(each => each.Uid == uid);
            // Unknown methods and methods with no key are skipped rather than refused, so a stale
            // or repeated uid does no harm.
            if (existing is null || existing.ShortcutToken.Length == 0)
            {
                continue;
            }

            PaymentMethod cleared = existing with {ShortcutToken = string.Empty};
            GuardedOutcome<PaymentMethodSaveOutcome> saved = await saveMethod
                .InvokeAsync(actor, cleared, cancellationToken)
                .ConfigureAwait(true);
            // Both the guard and the save itself must pass; methods cleared before this one stay
            // cleared.
            if (saved.Verdict != GuardVerdict.Executed
                || saved.Result.Verdict != PaymentMethodSaveVerdict.Applied)
            {
                return new ShortcutEditResult(ShortcutEditOutcome.MethodKeyRefused, MethodUid: uid);
            }
        }

        // The map reloads the methods only after every clear succeeded, so tender chords freed
        // here stop clashing at once.
        map.AdoptPaymentMethods(methods.List());
        return null;
    }
}
