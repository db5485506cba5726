namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>One line of a facts preview: what it is and its value.</summary>
public sealed record KeyValueItem(string Key, string Value);
