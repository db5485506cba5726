/*
 * Customer intent kinds numbered 1 to 5, so zero names none of them.
 */
namespace TalroVia.Presentation.Navigation;

public enum CustomerIntentKind
{
    OpenAccount = 1,

    OpenGroup,

    OpenStatement,

    OpenDetails,

    OpenHistory
}
