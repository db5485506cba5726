/*
 * Filter kinds are Option 0, the default, then Condition 1 and Pta 2.
 */
namespace TalroVia.Presentation.ViewModels;

public enum FindFilterKind
{
    Option = 0,

    Condition,

    Pta
}
