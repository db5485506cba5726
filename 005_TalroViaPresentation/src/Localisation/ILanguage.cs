/*
 * Declares the localisation enums for plural categories, kinds of missing string, and groups used
 * to order text by script.
 */
namespace TalroVia.Presentation.Localisation;

public enum PluralCategory
{
    None = 0,
    Zero, One, Two, Few, Many, Other,
}

public enum MissingStringKind
{
    Translation = 1,
    Resource = 2,
}

public enum ScriptOrder
{
    Empty = 0,
    Digit,
    InterfaceScript,
    OtherScript,
    Symbol,
}
