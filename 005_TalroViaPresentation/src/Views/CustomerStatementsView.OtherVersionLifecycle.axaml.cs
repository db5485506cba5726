using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Everything a customer has bought and paid, and the balance. A customer is chosen, a
/// window is chosen, and the sentences render over whatever that comes to.
/// </summary>
[EditionFeature(Feature.CustomerCredit)]
public sealed partial class CustomerStatementsView : UserControl, IPageViewLifecycle
{

    /// <summary>
    /// Each return to this page figures the statement again.
    /// </summary>
    Task IPageViewLifecycle.ResumeAsync() => RefigureAsync();
}
