/*
 * Three immutable records each pair a catalog filter value with a display name, and their ToString
 * returns only that name.
 */
using System;
using TalroVia.Application.Catalog;

namespace TalroVia.Presentation.ViewModels;

public sealed record ProductShowChoice(ProductListShow Show, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Uid is nullable, so a choice may carry no identifier at all.
/// </summary>
public sealed record ProductFilterChoice(Guid? Uid, string Name)
{
    public override string ToString() => Name;
}

public sealed record ProductStockChoice(ProductStockFilter Filter, string Name)
{
    public override string ToString() => Name;
}
