using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>A method that cannot be tendered right now, with the reason.
/// Where it is placed on screen is the client's concern.</summary>
/// <param name="Method">The method itself, so a client never asks the service a
/// second question to show it.</param>
/// <param name="Reason">Why it cannot be tendered here and now.</param>
public readonly record struct UnavailableMethod(PaymentMethod Method, MethodUnavailableReason Reason);
