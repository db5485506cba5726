/*
 * Results of starting a return correction, from opened to failed.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ReturnCorrectionStartKind
{
    Opened = 1,
    Denied = 2,
    CartNotEmpty = 3,
    Declined = 4,
    Failed = 5,
}
