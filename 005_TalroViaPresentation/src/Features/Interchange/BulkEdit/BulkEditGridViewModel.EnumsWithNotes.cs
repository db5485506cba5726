/*
 * Declares two private enums nested in the bulk edit grid view model, usable only inside this
 * class.
 */
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Tax;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    private enum Need
    {
        /// <summary>
        /// As the first member, None is zero, so an uninitialised Need holds it.
        /// </summary>
        None,
        Price,
        PackPrice,
        Category,
        Tax,
    }

    private enum FormulaProblemKind
    {
        /// <summary>
        /// As the first member, Unreadable is zero and is the default FormulaProblemKind.
        /// </summary>
        Unreadable,
        UnknownColumn,
    }
}
