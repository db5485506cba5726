using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// Why a void was refused, with the figures that decide it.
/// </summary>
public readonly record struct ReturnVoidRefusal(
    ReturnVoidVerdict Verdict, string Detail, Quantity? Available);
