namespace TalroVia.Domain.Licensing;

/// <summary>The subscriptions a licence can carry.</summary>
public enum SubscriptionCode : ushort
{
    /// <summary>
    /// Codes start at one; zero is not a defined subscription.
    /// </summary>
    Fbr = 1,

    Pra = 2,

    Foodpanda = 3,

    CloudSync = 4,
}
