namespace TalroVia.Domain.Inventory;

/// <summary>One code a device carries, with the kind of code it is.</summary>
public readonly record struct DeviceCode(string Code, DeviceCodeKind Kind);
