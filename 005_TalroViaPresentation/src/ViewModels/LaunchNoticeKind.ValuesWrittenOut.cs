/*
 * Two launch notice kinds numbered from one, so a default zero matches neither.
 */
namespace TalroVia.Presentation.ViewModels;

public enum LaunchNoticeKind
{
    Refusal = 1,
    Recovery = 2,
}
