namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The confirmation family's locale contribution: the heading, the two buttons, and one named question per confirmation
/// the room renders. Placeholders inside values are supplied at the call site.
/// </summary>
public static class ConfirmationStringKeys
{
    /// <summary>
    /// The Title and the two buttons are shared by every confirmation. Each action adds its own
    /// question and consequence pair.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("confirm.title");
    public static readonly ResourceKey ConfirmLabel = ResourceKey.For("confirm.action.confirm");
    public static readonly ResourceKey CancelLabel = ResourceKey.For("confirm.action.cancel");

    /// <summary>
    /// Archive confirmations, one pair per entity type. Add a new entity as a matching question and
    /// consequence pair.
    /// </summary>
    public static readonly ResourceKey ArchiveProductQuestion = ResourceKey.For("confirm.archive-product.question");
    public static readonly ResourceKey ArchiveProductConsequence = ResourceKey.For("confirm.archive-product.consequence");
    public static readonly ResourceKey ArchiveCategoryQuestion = ResourceKey.For("confirm.archive-category.question");
    public static readonly ResourceKey ArchiveCategoryConsequence = ResourceKey.For("confirm.archive-category.consequence");
    public static readonly ResourceKey ArchiveBrandQuestion = ResourceKey.For("confirm.archive-brand.question");
    public static readonly ResourceKey ArchiveBrandConsequence = ResourceKey.For("confirm.archive-brand.consequence");
    public static readonly ResourceKey ArchiveLocationQuestion = ResourceKey.For("confirm.archive-location.question");
    public static readonly ResourceKey ArchiveLocationConsequence = ResourceKey.For("confirm.archive-location.consequence");
    public static readonly ResourceKey ArchiveCustomerQuestion = ResourceKey.For("confirm.archive-customer.question");
    public static readonly ResourceKey ArchiveCustomerConsequence = ResourceKey.For("confirm.archive-customer.consequence");
    /// <summary>
    /// Sale and register confirmations, in the same question-and-consequence shape.
    /// </summary>
    public static readonly ResourceKey ClearSaleQuestion = ResourceKey.For("confirm.clear-sale.question");
    public static readonly ResourceKey ClearSaleConsequence = ResourceKey.For("confirm.clear-sale.consequence");
    public static readonly ResourceKey CloseRegisterQuestion = ResourceKey.For("confirm.close-register.question");
    public static readonly ResourceKey CloseRegisterConsequence = ResourceKey.For("confirm.close-register.consequence");

    /// <summary>
    /// Used when a safeguard's confirmation cannot be shown.
    /// </summary>
    public static readonly ResourceKey SafeguardUnavailable = ResourceKey.For("confirm.safeguard-unavailable");
    /// <summary>
    /// Confirmation for resetting levels, in the usual question-and-consequence pair.
    /// </summary>
    public static readonly ResourceKey ResetLevelsQuestion = ResourceKey.For("confirm.reset-levels.question");
    public static readonly ResourceKey ResetLevelsConsequence = ResourceKey.For("confirm.reset-levels.consequence");

    /// <summary>Screen Ã — archiving a payment method. One question for both lists: the consequence is the same whether the
    /// method was in the register or out of it.</summary>
    public static readonly ResourceKey ArchivePaymentMethodQuestion = ResourceKey.For("confirm.archive-payment-method.question");
    /// <summary>
    /// The consequence that goes with the payment method question above, shared by both lists.
    /// </summary>
    public static readonly ResourceKey ArchivePaymentMethodConsequence = ResourceKey.For("confirm.archive-payment-method.consequence");

    /// <summary>The hold question generalises the clear question: park the current
    /// sale, having given its cheque a name the cashier will recognise.</summary>
    public static readonly ResourceKey HoldSaleQuestion = ResourceKey.For("confirm.hold-sale.question");
    /// <summary>
    /// The print label is a third key beside the usual pair, for the hold dialog's print option.
    /// </summary>
    public static readonly ResourceKey HoldSaleConsequence = ResourceKey.For("confirm.hold-sale.consequence");
    public static readonly ResourceKey HoldSalePrintLabel = ResourceKey.For("confirm.hold-sale.print-label");

    /// <summary>The name a cashier files a cheque under when prompted — "Cheque 1",
    /// "Cheque 2", the shape v1 teaches (Î¨.1).</summary>
    public static readonly ResourceKey HoldSaleNameDefault = ResourceKey.For("confirm.hold-sale.name-default");

    /// <summary>Screen Ï‰ — one line out of the open sale. Removal is the named per-line action; the checkout's function footer
    /// has no line in it (Ï‰.1).</summary>
    public static readonly ResourceKey RemoveLineQuestion = ResourceKey.For("confirm.remove-line.question");
    /// <summary>
    /// The consequence paired with the remove-line question above.
    /// </summary>
    public static readonly ResourceKey RemoveLineConsequence = ResourceKey.For("confirm.remove-line.consequence");

    /// <summary>Screen Îº — the recall list's footer action. Bulk removal of parked orders, permission-gated, carrying the count
    /// of held orders and the full total.</summary>
    public static readonly ResourceKey ClearAllHeldOrdersQuestion = ResourceKey.For("confirm.clear-all-held-orders.question");
    /// <summary>
    /// The consequence paired with the clear-all-held-orders question; the count and total values
    /// are filled in at the call site.
    /// </summary>
    public static readonly ResourceKey ClearAllHeldOrdersConsequence = ResourceKey.For("confirm.clear-all-held-orders.consequence");

    /// <summary>Screen Ï†/Î» — the Sales Records surface leaving with a sale in
    /// flight. The sale waits in Order Recall
    /// — labelled "Records: …" — so the questions agree with the safety net the
    /// labelling now really provides, in spoken Hindi too.</summary>
    public static readonly ResourceKey CloseWithCartQuestion = ResourceKey.For("confirm.close-with-cart.question");
    /// <summary>
    /// The consequence paired with the close-with-cart question above.
    /// </summary>
    public static readonly ResourceKey CloseWithCartConsequence = ResourceKey.For("confirm.close-with-cart.consequence");

    /// <summary>
    /// Hint telling the user the arrow keys move between the confirmation's buttons.
    /// </summary>
    public static readonly ResourceKey ArrowHint = ResourceKey.For("confirm.hint.arrows");
}
