using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// A sheet the pay page hosts beside its own dialogs, such as the commission staging area: the page
/// attaches itself, shows the sheet's link, opens and closes it, and passes a change of language on.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public interface IPayPageSurface : INotifyPropertyChanged, IDisposable
{
    /// <summary>Whether the sheet is open.</summary>
    bool IsOpen { get; }

    /// <summary>The words of the page's link to the sheet.</summary>
    string LinkText { get; }

    /// <summary>Hands the sheet the page it reports back to.</summary>
    void Attach(IPayPageHost host);

    /// <summary>Reads what the sheet shows and opens it.</summary>
    Task OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>Closes the sheet.</summary>
    void Close();

    /// <summary>Re-reads the sheet's words.</summary>
    void Refresh();
}
