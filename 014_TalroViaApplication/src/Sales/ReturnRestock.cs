using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using System;

namespace TalroVia.Application.Sales;

/// <summary>One restocked line to hand to the inventory context.</summary>
public readonly record struct ReturnRestock(
    Guid ProductUid,
    Guid LocationUid,
    Quantity Quantity,
    Money UnitCost,
    Guid? BatchUid = null,
    Guid? SerialUid = null);
