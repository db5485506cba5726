namespace TalroVia.Presentation.Setup;

/// <summary>One choice of a setting's picker: the token the setting stores and the name it shows.</summary>
public sealed record SettingOptionViewModel(string Token, string Name);
