/*
 * Purchase order dialogs, share, close, cancel, with None as zero.
 */
namespace TalroVia.Presentation.ViewModels;

public enum PurchaseOrdersDialog
{
    None = 0,
    Share = 1,
    Close = 2,
    Cancel = 3,
}
