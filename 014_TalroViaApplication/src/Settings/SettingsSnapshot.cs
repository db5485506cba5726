using System.Collections.Frozen;

namespace TalroVia.Application.Settings;

/// <summary>
/// A read-only view of the effective values at one scope context. Anything that reads several
/// settings while it works holds one of these, so a value changing underneath it cannot make the
/// reality disagree with itself.
/// </summary>
public sealed class SettingsSnapshot {
    /// <summary>
    /// Frozen once built and never changed; a newer cache replaces the whole dictionary, so this
    /// view stays fixed while the service moves on.
    /// </summary>
    private readonly FrozenDictionary<SettingKey, SettingValue> values;

    internal SettingsSnapshot(FrozenDictionary<SettingKey, SettingValue> values, SettingScopeContext context) {
        this.values = values;
        Context     = context;
    }

    public SettingScopeContext Context { get; }

    /// <summary>
    /// Resolves against the captured values and context only, so reading several settings here
    /// gives answers from the same moment.
    /// </summary>
    public EffectiveValue<T> Effective<T>(SettingDefinition<T> definition) => SettingResolution.Resolve(definition, Context, values);

    public (SettingValue Value, SettingSource Source, Guid SourceUid) EffectiveValue(SettingDefinition definition) => SettingResolution.ResolveValue(definition, Context, values);
}
