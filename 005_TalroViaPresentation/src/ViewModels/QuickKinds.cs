using System;
using TalroVia.Core.Devices;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One kind of product a quick-create sheet can craft - its product type and the name its chip wears.
/// </summary>
public readonly record struct QuickKindChoice(ProductType Type, string Name);

/// <summary>
/// One choice a device type picker offers - the device type and the name its chip wears.
/// </summary>
public readonly record struct QuickDeviceTypeChoice(DeviceType Type, string Name);

/// <summary>
/// The product a Quick sheet CREATED. VARIANT CREATION'S PROBLEM (written words, empty when every variant saved) is
/// carried HERE for the caller to show.
/// </summary>
public sealed record QuickProductCreated(System.Guid ProductUid, string Name, string VariantsProblem = "");

/// <summary>
/// The number a Quick doc sheet wrote, with its label, for the outcome message to read.
/// </summary>
public sealed record QuickWrittenDocument(string Label, string Number);

/// <summary>One point an adjustment form lets her name - its id and its name.</summary>
public sealed record AdjustmentLocationChoice(System.Guid Uid, string Name);

/// <summary>
/// One reason an adjustment form offers - <see langword="null"/> the blank choice "no reason given".
/// </summary>
public sealed record AdjustmentReasonChoice(MovementReason? Reason, string Name);
