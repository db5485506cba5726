/*
 * Declares the resource keys for the funds_guidance text group as static readonly fields, each
 * built once by ResourceKey.For from a dotted string when the class is first initialised. Callers
 * pass a field wherever a ResourceKey is wanted. There is no name table here, so each key is
 * reached only through its field.
 */
namespace TalroVia.Presentation.Localisation;

public static class FundsGuidanceStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("funds_guidance.title");
    public static readonly ResourceKey Headline = ResourceKey.For("funds_guidance.headline");
    /// <summary>
    /// Headline and HeadlineNoFigure are separate keys, as are SavedUnpaid with SavedUnpaidNoFigure
    /// and PayAnywayLine with PayAnywayLineNoFigure. Nothing in this class picks between a pair, so
    /// the caller must choose one.
    /// </summary>
    public static readonly ResourceKey HeadlineNoFigure = ResourceKey.For("funds_guidance.headline_no_figure");
    public static readonly ResourceKey TillName = ResourceKey.For("funds_guidance.till_name");
    public static readonly ResourceKey TheSupplier = ResourceKey.For("funds_guidance.the_supplier");
    /// <summary>
    /// Each of the five choice groups (put_money, pay_later, move_up_to, other_account, pay_anyway)
    /// has a title key and a line key. These sit one dotted segment deeper than the flat keys, for
    /// example funds_guidance.put_money.title.
    /// </summary>
    public static readonly ResourceKey PutMoneyTitle = ResourceKey.For("funds_guidance.put_money.title");
    public static readonly ResourceKey PutMoneyLine = ResourceKey.For("funds_guidance.put_money.line");
    public static readonly ResourceKey PayLaterTitle = ResourceKey.For("funds_guidance.pay_later.title");
    public static readonly ResourceKey PayLaterLine = ResourceKey.For("funds_guidance.pay_later.line");
    public static readonly ResourceKey MoveUpToTitle = ResourceKey.For("funds_guidance.move_up_to.title");
    public static readonly ResourceKey MoveUpToLine = ResourceKey.For("funds_guidance.move_up_to.line");
    public static readonly ResourceKey OtherAccountTitle = ResourceKey.For("funds_guidance.other_account.title");
    public static readonly ResourceKey OtherAccountLine = ResourceKey.For("funds_guidance.other_account.line");
    public static readonly ResourceKey PayAnywayTitle = ResourceKey.For("funds_guidance.pay_anyway.title");
    public static readonly ResourceKey PayAnywayLine = ResourceKey.For("funds_guidance.pay_anyway.line");
    public static readonly ResourceKey PayAnywayLineNoFigure = ResourceKey.For("funds_guidance.pay_anyway.line_no_figure");
    public static readonly ResourceKey Continue = ResourceKey.For("funds_guidance.continue");
    public static readonly ResourceKey Back = ResourceKey.For("funds_guidance.back");
    public static readonly ResourceKey ChoicesLabel = ResourceKey.For("funds_guidance.choices_label");
    public static readonly ResourceKey SavedUnpaid = ResourceKey.For("funds_guidance.saved_unpaid");
    public static readonly ResourceKey SavedUnpaidNoFigure = ResourceKey.For("funds_guidance.saved_unpaid_no_figure");
    public static readonly ResourceKey WentBelowZero = ResourceKey.For("funds_guidance.went_below_zero");
    public static readonly ResourceKey ChooseAnotherAccount = ResourceKey.For("funds_guidance.choose_another_account");
}
