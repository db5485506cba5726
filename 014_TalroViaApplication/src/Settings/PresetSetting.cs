namespace TalroVia.Application.Settings;

/// <summary>
/// A setting a preset writes: its definition and the value it holds UNTIL the operator changes it.
/// </summary>
public readonly record struct PresetSetting(SettingDefinition Definition, SettingValue Value);
