namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>A country row for the onboarding country picker.</summary>
/// <param name="Code">Country code.</param>
/// <param name="Name">Display name.</param>
public sealed record CountryRow(string Code, string Name);
