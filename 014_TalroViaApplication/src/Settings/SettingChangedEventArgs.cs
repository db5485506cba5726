/*
 * Event data naming the changed definition, its scope and scope identifier, and whether it was
 * reset; the constructor sets all four, which cannot change afterwards.
 */
namespace TalroVia.Application.Settings;

public sealed class SettingChangedEventArgs : EventArgs {
    public SettingChangedEventArgs(SettingDefinition definition, SettingScope scope, Guid scopeUid, bool wasReset) {
        Definition = definition;
        Scope      = scope;
        ScopeUid   = scopeUid;
        WasReset   = wasReset;
    }

    public SettingDefinition Definition { get; }

    public SettingScope      Scope      { get; }

    public Guid              ScopeUid   { get; }

    public bool              WasReset   { get; }
}
