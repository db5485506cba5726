/*
 * Translation is 1 and Resource implicitly 2, so a zero value matches neither kind.
 */
namespace TalroVia.Presentation.Localisation;

public enum MissingStringKind
{
    Translation = 1,

    Resource
}
