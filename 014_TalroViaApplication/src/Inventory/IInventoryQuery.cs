namespace TalroVia.Application.Inventory;

using System;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

/// <summary>
/// Archived batches are left out unless the caller sets IncludeArchived.
/// </summary>
public readonly record struct BatchQuery(Guid ProductUid, bool IncludeArchived = false);

public readonly record struct BatchStock(Guid BatchUid, Guid LocationUid, Quantity Quantity);

/// <summary>
/// Available is carried beside the batch so a choice can be ranked without another stock read.
/// </summary>
public readonly record struct BatchChoice(Batch Batch, Quantity Available, ExpiryStatus Status);

public readonly record struct CounterStock(Quantity Available, StockCondition Condition)
{
    /// <summary>
    /// The counter row's configured minimum stock level. Null means "no minimum level set";
    /// the two-argument constructor leaves it unset.
    /// </summary>
    public Quantity? Minimum { get; init; }
}
