using TalroVia.Core.Editions;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// Which <see cref="Feature"/> a money method depends on.
///
/// Where the named feature is absent from the edition, the dependent method is
/// absent from the build.
/// </summary>
public static class PaymentMethodFeature
{
    /// <summary>The feature a method of this class needs, or <c>null</c> when
    /// every edition reaches it.</summary>
    public static Feature? Of(PaymentBehaviourClass behaviourClass) => behaviourClass switch
    {
        PaymentBehaviourClass.CardWithDelay => Feature.AdvancedMethodConfig,

        _ => null
    };

    /// <summary>The feature a <i>specific</i> method depends on: the shipped
    /// <c>"store_credit"</c> method has a feature of its own; every other method
    /// follows its class.</summary>
    public static Feature? Of(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);

        // The code is compared ordinally, so only the exact lower-case shipped code takes the
        // store-credit feature.
        return string.Equals(method.Code, "store_credit", StringComparison.Ordinal)
            ? Feature.StoreCreditMethod
            : Of(method.BehaviourClass);
    }

    /// <summary>Whether a specific method can be tendered in this build at
    /// all. A method with no feature dependency is always present; one whose
    /// feature is present is present; a method whose feature is absent is
    /// absent.</summary>
    public static bool IsInBuild(PaymentMethod method) => EditionFeatures.Has(Of(method));

    /// <summary>Whether a method of this class can be tendered in this build
    /// at all.</summary>
    public static bool IsInBuild(PaymentBehaviourClass behaviourClass) => EditionFeatures.Has(Of(behaviourClass));
}
