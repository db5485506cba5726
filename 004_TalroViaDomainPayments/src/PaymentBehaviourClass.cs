namespace TalroVia.Domain.Payments;

/// <summary>
/// The behaviour shapes a Payment Method record's behaviour columns may hold: behaviour is
/// decided by the underlying columns, not by the method's name, so a shop may rename a method
/// without changing what it does.
/// </summary>
/// <remarks>
/// Nothing branches on a method's name. <see cref="Other"/> is a shape a caller must supply itself.
/// </remarks>
public enum PaymentBehaviourClass
{
    /// <summary>Physical cash.</summary>
    Cash = 1,

    /// <summary>A card settlement.</summary>
    BankCard = 2,

    /// <summary>Credit extended to a customer.</summary>
    Credit = 3,

    /// <summary>A prepaid balance.</summary>
    Prepaid = 4,

    /// <summary>A shape defined by explicitly provided behaviour columns.</summary>
    Other = 5,
}
