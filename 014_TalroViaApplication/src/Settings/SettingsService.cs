using System.Collections.Frozen;

using TalroVia.Core.Auditing;

namespace TalroVia.Application.Settings;

public sealed class SettingsService : ISettingsService {
    private readonly ISettingStore     store;

    private readonly IAuditWriter      audit;

    private readonly Guid              branchUid;

    private readonly Guid?             registerUid;

    private readonly Lock              gate = new();

    /// <summary>
    /// Swapped whole under the gate and read lock-free with Volatile.Read; readers see either the
    /// old dictionary or the new one, never a half-built mix.
    /// </summary>
    private FrozenDictionary<SettingKey, SettingValue> values;

    public SettingsService(ISettingStore store, IAuditWriter audit, Guid branchUid, Guid? registerUid) {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(audit);
        this.store      = store;
        this.audit      = audit;
        this.branchUid  = branchUid;
        this.registerUid = registerUid;
        // Loads every stored row once at startup; later changes reach the cache only through
        // Apply, Reset or AdoptStored.
        values          = Freeze(store.ReadAll());
    }

    /// <summary>
    /// Raised after a setting has been saved and the cache replaced, never before. A subscriber
    /// that re-reads the setting gets the new value.
    /// </summary>
    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    public EffectiveValue<T> Effective<T>(SettingDefinition<T> definition, in SettingScopeContext context) => SettingResolution.Resolve(definition, in context, Volatile.Read(in values));

    public SettingsSnapshot Snapshot(in SettingScopeContext context) => new(Volatile.Read(in values), context);

    public (SettingValue Value, SettingSource Source, Guid SourceUid) EffectiveValue(SettingDefinition definition, in SettingScopeContext context) =>
        SettingResolution.ResolveValue(definition, in context, Volatile.Read(in values));

    /// <summary>
    /// Saves the current user's own preference, and nobody else's. The user scope stays the hard
    /// ceiling: nothing here saves below it or above it. Only a definition that opted into
    /// end-user self-service while remaining user-scoped is accepted.
    /// </summary>
    public bool SetOwnPreference<T>(Guid userUid, SettingDefinition<T> definition, T value) {
        ArgumentNullException.ThrowIfNull(definition);
        // Both checks are required: self-service alone would let a definition scoped above users
        // be written at user scope. Returns false rather than throwing.
        if (!definition.SelfServiceAtUserScope || !definition.PermitsScope(SettingScope.User))
            return false;

        SettingKey  key     = new(definition.Id, SettingScope.User, userUid);
        // Captured before the write so the audit shows the prior value at this exact user key, or
        // absent when the user had none, even if a branch value was inherited.
        AuditValue  before  = Volatile.Read(in values).TryGetValue(key, out SettingValue previous) ? previous.ToAuditValue() : AuditValue.Absent;
        SettingValue written = definition.Write(value);
        // Store and cache are updated before the audit and event, so anyone reacting sees the new
        // value.
        Apply(new StoredSetting(definition.Id, SettingScope.User, userUid, written));

        audit.Enqueue(new AuditEvent {
            Action       = AuditAction.SettingChanged,
            EntityType   = AuditEntityType.Setting,
            EntityUid    = null,
            ActorUid     = userUid,
            BeforeValue  = before,
            AfterValue   = written.ToAuditValue(),
            BranchUid    = branchUid,
            RegisterUid  = registerUid,
            OnlineState  = AuditOnlineState.Unknown
        });
        // Raised last, outside the gate, so a slow or throwing listener cannot hold the lock; an
        // exception here still leaves the value saved and audited.
        Announce(definition, SettingScope.User, userUid, false);
        return true;
    }

    /// <summary>Exact-scope lookup, distinct from an effective read. Nothing inherits through it.</summary>
    public SettingValue? StoredAt(SettingKey key) => Volatile.Read(in values).TryGetValue(key, out SettingValue value) ? value : null;

    /// <summary>Writes through the store, then renews the cache.</summary>
    internal void Apply(StoredSetting setting) {
        using (gate.EnterScope()) {
            // The store write comes first inside the gate: if it throws, the cache is left
            // unchanged and never runs ahead of what was persisted.
            store.Write(setting);
            Dictionary<SettingKey, SettingValue> copy = new(values) {
                [new SettingKey(setting.DefinitionId, setting.Scope, setting.ScopeUid)] = setting.Value
            };
            // Rebuilds a full copy per write, which is fine for rare changes but costs in
            // proportion to the number of stored settings.
            Volatile.Write(ref values, copy.ToFrozenDictionary());
        }
    }

    /// <summary>Deletes the stored value through the store, then renews the cache without it.</summary>
    internal void Reset(SettingKey key) {
        using (gate.EnterScope()) {
            // Removing a missing key is harmless; the rebuilt cache simply equals the old one.
            store.Delete(key);
            Dictionary<SettingKey, SettingValue> copy = new(Volatile.Read(in values));
            copy.Remove(key);
            Volatile.Write(ref values, copy.ToFrozenDictionary());
        }
    }

    /// <summary>Replaces the cached value for a key without another write, for callers that wrote the row themselves inside their own transaction.</summary>
    internal void AdoptStored(StoredSetting setting) {
        // Taking the gate keeps this from interleaving with Apply or Reset and losing one of the
        // two updates.
        using (gate.EnterScope()) {
            Dictionary<SettingKey, SettingValue> copy = new(Volatile.Read(in values)) {
                [new SettingKey(setting.DefinitionId, setting.Scope, setting.ScopeUid)] = setting.Value
            };
            Volatile.Write(ref values, copy.ToFrozenDictionary());
        }
    }

    internal void Announce(SettingDefinition definition, SettingScope scope, Guid scopeUid, bool wasReset)
        => SettingChanged?.Invoke(this, new SettingChangedEventArgs(definition, scope, scopeUid, wasReset));

    private static FrozenDictionary<SettingKey, SettingValue> Freeze(IReadOnlyList<StoredSetting> stored) {
        Dictionary<SettingKey, SettingValue> copy = [];
        // Later duplicates of the same key overwrite earlier ones instead of throwing.
        foreach (StoredSetting setting in stored)
            copy[new SettingKey(setting.DefinitionId, setting.Scope, setting.ScopeUid)] = setting.Value;
        return copy.ToFrozenDictionary();
    }
}
