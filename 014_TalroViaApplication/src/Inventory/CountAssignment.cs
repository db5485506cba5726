using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which person was meant to count one section of a sheet.
/// </summary>
[EditionFeature(Feature.StockCount)]
public readonly record struct CountAssignment(Guid UserUid, string Section);
