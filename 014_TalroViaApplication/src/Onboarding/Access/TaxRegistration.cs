namespace TalroVia.Application.Onboarding.Access;

/// <summary>A tax registration: its kind and value.</summary>
public sealed record TaxRegistration(string Kind, string Value);
