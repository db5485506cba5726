namespace TalroVia.Presentation.Localisation;

/// <summary>A language as it is offered to a person choosing one.</summary>
/// <remarks>
/// <para>
/// This is the shape a *legal* language takes in the product: a tag, and the name a person sees the
/// language by. It exists so the register's language choice and the first-run wizard's first screen
/// present the same list in the same order, without one of them inventing the shape.
/// </para>
/// <para>
/// The term for it is *language*. *Locale* belongs to the cultural formatting the Language page
/// describes positively as a *language change* - overloading it is the drift that page exists to
/// forbid - and *culture* is the later implementation's word.
/// </para>
/// </remarks>
/// <param name="Language">The tag the switch takes.</param>
/// <param name="Name">The language's own name, in that language: *اردو*, not *Urdu*.</param>
public sealed record LanguageChoice(LanguageTag Language, string Name);
