namespace TalroVia.Application.Sales;

/// <summary>One unit the counter offers for picking: its code and the name the cashier reads.</summary>
public readonly record struct CounterUnitChoice(string Code, string Name);
