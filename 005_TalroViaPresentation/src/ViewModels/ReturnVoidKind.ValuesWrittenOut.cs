/*
 * Results of voiding a return: voided, denied, declined, failed.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ReturnVoidKind
{
    Voided = 1,
    Denied = 2,
    Declined = 3,
    Failed = 4,
}
