namespace TalroVia.Presentation.Views;

/// <summary>One field in the identity strip. IsLeftToRight is for data that is Latin regardless of the language.</summary>
public sealed record IdentityCell(string Label, string Value, bool IsLeftToRight = false);
