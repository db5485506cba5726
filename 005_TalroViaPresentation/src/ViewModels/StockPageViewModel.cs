using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The links Stock binds that nothing else names.</summary>
/// <remarks>These decide jump targets, never correctness.</remarks>
public sealed record StockPageLinks(
    Func<StockIntent, bool> Route,
    Func<NavigationDestination, bool> CanReach,
    Func<Guid, bool> OpenSale,
    Func<Guid, bool> OpenProduct);

/// <summary>One filter choice for the Stock page.</summary>
/// <remarks>
/// <c>Key</c> is the choice's identity; <c>Name</c> is its label. Name is
/// never the key.
/// </remarks>
public sealed record StockFilterChoice(string Key, string Name)
{
    /// <summary>The label the filter shows.</summary>
    public override string ToString() => Name;
}
