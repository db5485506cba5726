/*
 * Pairs a domain return line with optional Serial and Imei2 values.
 */
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public sealed record ReturnHistoryLine(ReturnLine Line, string? Serial, string? Imei2);
