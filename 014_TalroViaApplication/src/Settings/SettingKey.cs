/*
 * Value-equal key for one stored setting: definition, scope, scope identifier.
 */
namespace TalroVia.Application.Settings;

public readonly record struct SettingKey(string DefinitionId, SettingScope Scope, Guid ScopeUid);
