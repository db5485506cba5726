using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Export;
using TalroVia.Application.Shell;
using TalroVia.Application.Work.Bench;
using TalroVia.Application.Work.Bench.Core;
using TalroVia.Core.Commands;
using TalroVia.Core.Editions;
using TalroVia.Core.QoL;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Tax;
using TalroVia.Presentation.Dialogs;
using TalroVia.Presentation.Support;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>
    /// None comes first, so it is zero and an unassigned Need reads as None.
    /// </summary>
    private enum Need
    {
        None,
        Price,
        PackPrice,
        Category,
        Tax,
    }

    /// <summary>
    /// No member means "no problem": the default value of this enum is Unreadable.
    /// </summary>
    private enum FormulaProblemKind
    {
        Unreadable,
        UnknownColumn,
    }
}
