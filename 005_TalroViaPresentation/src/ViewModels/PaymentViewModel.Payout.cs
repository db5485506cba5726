using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The payout part of the payment screen: when trade-ins are worth more than the sale, the shop pays the
/// difference out on a payout method, with that method's references.
/// </summary>
public sealed partial class PaymentViewModel
{
    /// <summary>Shown while the session pays money out.</summary>
    public bool IsPayoutVisible => Session.IsPayingOut;

    public string PayoutCaption => Localiser.Text(PaymentStringKeys.PayoutHeading);

    public string PayoutCurrency => MoneyAffix.From(Formatter).Text;

    public string PayoutAmount => Formatter.AmountPlain(Session.Payout);

    /// <summary>How the money leaves: in cash from the drawer, from an account, or no method yet.</summary>
    public string PayoutSummary => Session.PayoutMethod switch
    {
        null => Localiser.Text(PaymentStringKeys.PayoutNoMethod),
        { BehaviourClass: PaymentBehaviourClass.Cash } => Localiser.Text(PaymentStringKeys.PayoutNoteCash),
        _ => Localiser.Text(PaymentStringKeys.PayoutNoteAccount),
    };

    public bool HasPayoutChoices => Session.PayoutMethods.Count > 1;

    public string PayoutChoiceCaption => Localiser.Text(PaymentStringKeys.PayoutPayWith);

    public string PayoutChoiceAccessibleName => Localiser.Text(PaymentStringKeys.PayoutChoiceName);

    public string PayoutChoiceHint => Localiser.Text(PaymentStringKeys.PayoutChoose);

    /// <summary>The methods the payout can go out on, the chosen one marked.</summary>
    public IReadOnlyList<PayoutChoiceViewModel> PayoutChoices
    {
        get
        {
            Guid? chosen = Session.PayoutMethod?.Uid;
            return [.. Session.PayoutMethods.Select(method =>
                new PayoutChoiceViewModel(method.Uid, NameOf(method), method.Uid == chosen, method.AccountName))];
        }
    }

    /// <summary>The chosen payout method; choosing another hands it to the session.</summary>
    public PayoutChoiceViewModel? SelectedPayoutChoice
    {
        get => PayoutChoices.FirstOrDefault(choice => choice.IsSelected);
        set
        {
            if (value is null || value.IsSelected
                || Session.PayoutMethods.FirstOrDefault(method => method.Uid == value.Uid) is not { } method)
                return;
            Session.SelectPayoutMethod(method);
            Refresh();
        }
    }

    /// <summary>The chosen payout method's reference boxes, in their order.</summary>
    public IReadOnlyList<PaymentReferenceFieldViewModel> PayoutReferenceFields
    {
        get
        {
            if (!Session.IsPayingOut || Session.PayoutMethod is not { } method)
                return [];
            IReadOnlyDictionary<string, string> captured = Session.CapturedPayoutReference;
            string optional = Localiser.Text(PaymentStringKeys.ReferenceOptional);
            return [.. method.ReferenceFields.OrderBy(each => each.Order).Select(each =>
                new PaymentReferenceFieldViewModel(each.Code, PayoutReferenceLabel(each),
                    captured.TryGetValue(each.Code, out string? value) ? value : string.Empty, each.IsRequired, optional))];
        }
    }

    /// <summary>Hands a typed payout reference to the session, which may now let the payment be confirmed.</summary>
    public void CapturePayoutReference(string code, string text)
    {
        Session.CapturePayoutReference(code, text ?? string.Empty);
        current = Session.Current;
        Notify(nameof(CanConfirm));
    }

    public bool HasPayoutReferenceFields => PayoutReferenceFields.Count > 0;

    /// <summary>A payout reference's label: the payout's own words for a bank or transaction id, else the method's.</summary>
    private string PayoutReferenceLabel(PaymentReferenceField field)
    {
        if (field.LabelKey == PaymentStringKeys.ReferenceBankName.Value)
            return Localiser.Text(PaymentStringKeys.PayoutReferenceBankName);
        if (field.LabelKey == PaymentStringKeys.ReferenceTransactionId.Value)
            return Localiser.Text(PaymentStringKeys.PayoutReferenceTransactionId);
        return PaymentStringKeys.ReferenceLabel(field) is { } key ? Localiser.Text(key) : field.Code;
    }
}
