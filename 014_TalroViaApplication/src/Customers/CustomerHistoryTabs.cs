/*
 * Bit flags for customer history tabs; combine with OR, None is zero.
 */
namespace TalroVia.Application.Customers;

[Flags]
public enum CustomerHistoryTabs
{
    None = 0,
    SoldTo = 1,
    Returns = 2,
    BoughtFrom = 4,
    Devices = 8,
}
