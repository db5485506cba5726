namespace TalroVia.Application.Onboarding.Access;

/// <summary>One line of a business type summary: a setting and the value the type gives it, or the vocabulary it seeds.</summary>
public readonly record struct PresetLine(PresetLineKind Kind, string Subject, string Value);
