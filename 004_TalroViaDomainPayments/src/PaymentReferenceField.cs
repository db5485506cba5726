namespace TalroVia.Domain.Payments;

/// <summary>
/// A value a payment must carry, keyed to the method the tender uses - reading
/// a card number, entering a business-voucher reference code for a credit
/// sale, a cheque number for a Cheque.
///
/// Recorded against the tender so the slip can be reprinted, queried, and
/// reconciled. Which fields a method asks for is configuration; that a method
/// asks at all is <c>Behaviour.RequiresReference</c>, which needs none of this
/// to be configured first.
/// </summary>
public sealed record PaymentReferenceField(string Code, string LabelKey, bool IsRequired, int Order)
{
    /// <summary>
    /// Required fields hold the tender open until every one has a value - so a
    /// card cannot be "tendered" with no slip number to reconcile later.
    ///
    /// Optional fields are captured when the cashier has them and skipped
    /// silently when they do not, so a phone number nobody read out never blocks
    /// a sale.
    /// </summary>
    public bool IsRequired { get; init; } = IsRequired;

    /// <summary>Display and encoding order within the method.</summary>
    public int Order { get; init; } = Order;

    // Both are checked because both end up in places that cannot use them:
    // a field with no code cannot be keyed into a stored reference, and one
    // with no label shows the cashier a blank field where the value they
    // owe the till ought to be. Placeholder text would only hide that from
    // the developer while printing nonsense on the slip.

    /// <summary>
    /// Stable field identifier, e.g. CARD_NUMBER, CHEQUE_NO. This - not the
    /// position in the list - is how a stored reference is read back, so
    /// reordering the fields after tenders exist cannot misread an old one.
    /// </summary>
    public string Code { get; } = Require(Code, nameof(Code));

    /// <summary>Key into Core I18n ("The cheque field's label").</summary>
    public string LabelKey { get; } = Require(LabelKey, nameof(LabelKey));

    /// <summary>
    /// Runs while the record is constructed, so no PaymentReferenceField can exist with a null,
    /// empty or whitespace Code or LabelKey; "  " fails as well as "".
    /// </summary>
    private static string Require(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "A reference field must carry a code and a label key. " +
                "A field with neither cannot be stored against a payment " +
                "or shown to a cashier.",
                parameterName);
        }

        // The value is returned untrimmed, so " CODE" and "CODE" are different keys in Encode,
        // Decode and FirstMissing.
        return value;
    }
}
