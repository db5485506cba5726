/*
 * Result tones: success, warning, danger.
 */
namespace TalroVia.Presentation.Views;

public enum ResultTone
{
    Success = 0,
    Warning = 1,
    Danger = 2,
}
