using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// The name a method is shown and printed by, resolved from a method's own
/// carried label and the code when it has none.
/// </summary>
public interface IPaymentMethodNaming
{
    /// <summary>The carried label for <paramref name="method"/>, or its code
    /// when the label is blank.</summary>
    string NameOf(PaymentMethod method);
}

/// <summary>The shipped namer: the method's custom name, or its code
/// (<c>cash</c>, <c>card</c>, …) when it has none.</summary>
public sealed class CodePaymentMethodNaming : IPaymentMethodNaming
{
    public string NameOf(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);
        // A null, empty or whitespace-only custom name falls back
        // to the code.
        return string.IsNullOrWhiteSpace(method.CustomName) ? method.Code : method.CustomName;
    }
}
