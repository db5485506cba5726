namespace TalroVia.Application.Parties;

/// <summary>Which way the device went between the seller and the customer.</summary>
public enum CustomerSellerDeviceDirection
{
    /// <summary>The seller was buying the customer's phone.</summary>
    BoughtFromThem = 1,

    /// <summary>The seller was selling the customer their phone.</summary>
    SoldToThem = 2
}
