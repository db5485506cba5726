namespace TalroVia.Domain.Sales;

/// <summary>How a food-service order reaches the customer.</summary>
public enum FoodServiceOrderType
{
    /// <summary>Served at a table on the premises.</summary>
    DineIn = 1,

    /// <summary>Collected by the customer.</summary>
    Takeaway = 2,

    /// <summary>Brought to the customer.</summary>
    Delivery = 3,
}
