namespace TalroVia.Presentation.Views;

/// <summary>
/// One chip of a <see cref="TokenListEditor"/>; its value is what the remove and move commands receive.
/// </summary>
public sealed record TokenItem(string Value);
