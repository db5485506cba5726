using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Access.Finishing;

/// <summary>
/// What the ready page describes: the first invoice number, if there is one,
/// how many other payment methods there are, and the setup checklist.
/// </summary>
public sealed record ReadyFacts(string? FirstInvoiceNumber,
    int OtherPaymentMethods,
    IReadOnlyList<SetupChecklistItem>? Checklist);
