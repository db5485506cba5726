/*
 * Why a khata adjustment is made; Correction is zero, the default.
 */
namespace TalroVia.Application.Customers;

public enum KhataAdjustmentPurpose
{
    Correction = 0,
    BadDebt = 1,
    Goodwill = 2,
}
