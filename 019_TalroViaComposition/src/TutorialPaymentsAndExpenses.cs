/*
 * Two immutable records describe outgoing money, a payment to a supplier and a categorised expense
 * with payee and note; unset text fields default to empty strings rather than null.
 */
namespace TalroVia.Composition;

public sealed record TutorialSupplierPayment
{
    public string Supplier { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string From { get; init; } = string.Empty;
}

public sealed record TutorialExpense
{
    public string Category { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string From { get; init; } = string.Empty;
    public string Payee { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}
