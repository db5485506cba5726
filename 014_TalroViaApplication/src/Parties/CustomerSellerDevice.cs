/*
 * Holds one device row: its serial, code, product, direction, day, document number, optional
 * amount and voided flag.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Parties;

public sealed record CustomerSellerDevice(
    Guid SerialUid,
    string Code,
    string ProductName,
    CustomerSellerDeviceDirection Direction,
    DateOnly Day,
    string DocumentNumber,
    Money? Amount,
    bool Voided);
