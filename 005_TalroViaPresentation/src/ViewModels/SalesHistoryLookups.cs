using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Filter/resolver callbacks the Sales History toolbar builds its pickers from. The view model
/// and the view ask for choices, product search, and name lookups through these callbacks
/// instead of holding any of that data themselves.
/// </summary>
public sealed record SalesHistoryLookups(
    Func<string, IReadOnlyList<PickerOption>> Customers,
    Func<string, CancellationToken, Task<IReadOnlyList<PickerOption>>> Products,
    Func<IReadOnlyList<SaleHistoryChoice>> Staff,
    Func<IReadOnlyList<SaleHistoryChoice>> Locations,
    Func<Guid, string> RegisterName);
