/*
 * Values run from Empty at 0, the default, to Symbol at 4, in declaration order.
 */
namespace TalroVia.Presentation.Localisation;

public enum ScriptOrder
{
    Empty = 0,

    Digit,

    InterfaceScript,

    OtherScript,

    Symbol
}
