/*
 * Adds two private enums to the bulk edit grid view model, plus a method on its nested sheet
 * source that raises the Reset event.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    private enum Need
    {
        None,
        Price,
        PackPrice,
        Category,
        Tax,
    }

    private enum FormulaProblemKind
    {
        Unreadable,
        UnknownColumn,
    }

    private sealed partial class BulkEditSheetSource : ISheetSource
    {
        /// <summary>
        /// Does nothing when no handler is subscribed; handlers get the sheet source as sender and
        /// empty event args.
        /// </summary>
        public void RaiseReset() => Reset?.Invoke(this, EventArgs.Empty);
    }
}
