using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the delivery screen's supplier picker.</summary>
/// <param name="SupplierUid">The supplier this row buys from.</param>
/// <param name="Name">The supplier's plain name.</param>
/// <param name="Line">The row's detail line.</param>
/// <param name="AddName">The words of the row's add button.</param>
[TalroVia.Core.Editions.EditionFeature(Feature.Procurement)]
public sealed record DeliveredSupplierItem(Guid SupplierUid, string Name, string Line, string AddName);
