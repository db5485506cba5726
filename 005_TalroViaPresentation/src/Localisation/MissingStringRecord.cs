namespace TalroVia.Presentation.Localisation;

/// <summary>
/// One missing string, folded down to how often it occurred.
/// </summary>
public sealed record MissingStringRecord(
    ResourceKey Key,
    LanguageTag Language,
    MissingStringKind Kind,
    int Occurrences);
