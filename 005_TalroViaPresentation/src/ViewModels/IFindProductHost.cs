using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The library the Find to Add panel works from, with the few things the panel still
/// asks of the screen that hosts it.</summary>
public interface IFindProductHost
{
    bool CanSell { get; }

    string AddNotice { get; }

    /// <summary>
    /// Hosts without filter values offer an empty set and an event that never fires.
    /// </summary>
    FindFilterValues FilterValues => FindFilterValues.Empty;

    event EventHandler? FilterValuesPublished
    {
        add { }
        remove { }
    }

    /// <summary>Hands the library trip back as a thunk. Null when there is nothing to
    /// search.</summary>
    Func<FindProductAnswer>? PrepareFind(string text, FindFilterQuery filters);

    /// <summary>What one library trip found, for the one thread to apply.</summary>
    void ApplyFind(FindProductAnswer answer);

    ProductEntryOutcome AddFound(ProductHit row);

    /// <summary>Sells a device by its own tag.</summary>
    ProductEntryOutcome AddFoundDevice(string code);

    /// <summary>Dismisses the panel.</summary>
    void CloseFind();
}
