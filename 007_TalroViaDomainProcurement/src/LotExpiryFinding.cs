/*
 * Value record flagging, for one line number, whether its lot and its expiry are missing.
 */
namespace TalroVia.Domain.Procurement;

public readonly record struct LotExpiryFinding(
    int Line, bool LotMissing, bool ExpiryMissing);
