using System.ComponentModel;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the Supplier payments list, as the screen shows it: the dated number, the supplier, the method, where the
/// money went out of, whether it has cleared, the amount with the same sign it was recorded with, who recorded it, and - for a
/// payment that was taken back - that it no longer stands. Held as plain text, already rendered, so nothing in the view
/// formats a figure from a domain type.
/// </summary>
/// <param name="Uid">The payment the row stands for.</param>
/// <param name="Number">The dated number, <c>2026-0042</c>.</param>
/// <param name="When">When it was made (<c>1 Aug 2026 09:14</c>).</param>
/// <param name="Supplier">Who was paid.</param>
/// <param name="Method">The way of payment, named.</param>
/// <param name="From">The account the money went out of, or empty when there is none.</param>
/// <param name="Cleared">When the money reached the account, or empty when it has not.</param>
/// <param name="Amount">The amount, with its sign (<c>-AED 350.23</c>, <c>AED 0.00</c>) so a negative payment reads as one.</param>
/// <param name="By">Who recorded it.</param>
/// <param name="StatusText">The words put beside the number, empty for an ordinary payment.</param>
/// <param name="IsStruck">True for a payment that was altered or taken back, so the number reads as struck through.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record SupplierPaymentListRowViewModel(
    Guid Uid, string Number, string When, string Supplier, string Method, string From,
    string Cleared, string Amount, string By, string StatusText, bool IsStruck)
{
    /// <summary>
    /// True when the payment has a note about it, so the screen can hide the note otherwise.
    /// </summary>
    public bool HasStatus => StatusText.Length > 0;

    /// <summary>True when there is an account for the money to have left, so the screen shows the account rather than leaving a gap.</summary>
    public bool HasFrom => From.Length > 0;
}

/// <summary>
/// One way to pay, as the payment screen lists it.
/// </summary>
/// <param name="Method">The way of payment.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record PayMethodItem(PayMethod Method)
{
    /// <summary>The method's name, as the screen shows it.</summary>
    public string Name => Method.Name;

    /// <summary>The method's name, so the list reads cleanly wherever it is shown.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// One way the money can go out, carrying the <b>account</b> it leaves from and naming the <b>method</b> too, so what settles
/// the payment does not have to be worked out from the name of the account.
/// </summary>
/// <param name="Method">The method the way of payment is a kind of.</param>
/// <param name="Account">The account the money leaves from.</param>
/// <param name="Name">The name the option is shown by.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record PayOptionItem(PayMethod Method, PayAccount Account, string Name)
{
    /// <summary>The option's name, so the list reads cleanly wherever it is shown.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// One account the money leaves from, as the payment screen lists it.
/// </summary>
/// <param name="Account">The account the money leaves from.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record PayAccountItem(PayAccount Account)
{
    /// <summary>The account's own name.</summary>
    public string Name => Account.Name;

    /// <summary>The account's name, so the list reads cleanly wherever it is shown.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// One of the supplier's bills, as the payment screen lists it to be settled, with its tick and a callback the row reports
/// to whenever the user changes that tick.
/// </summary>
/// <param name="billUid">The supplier's bill.</param>
/// <param name="label">The bill's number, the day it is dated (<c>#S-0042 · 1 Aug 2026</c>).</param>
/// <param name="late">How late it is, or empty for one that has not come due (<c>3 months due</c>).</param>
/// <param name="outstanding">What is still owed, as it is shown (<c>AED 120.50</c>).</param>
/// <param name="outstandingAmount">What is still owed, as an amount.</param>
/// <param name="accessibleName">The bill's number, its day, and what is still owed, for a screen reader, in one spoken phrase.</param>
/// <param name="ticked">Called after <see cref="IsChosen"/> is changed through its setter.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed class PayBillItem(
    Guid billUid, string label, string late, string outstanding, Money outstandingAmount, string accessibleName, Action<PayBillItem> ticked)
    : INotifyPropertyChanged
{
    /// <summary>
    /// A null callback is refused here, at construction, rather than failing the first time the
    /// user ticks the bill, because the setter calls it unconditionally.
    /// </summary>
    private readonly Action<PayBillItem> ticked = ticked ?? throw new ArgumentNullException(nameof(ticked));

    /// <summary>Raised when <see cref="IsChosen"/> changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The supplier's bill.</summary>
    public Guid BillUid { get; } = billUid;

    /// <summary>The bill's number, the day it is dated (<c>#S-0042 · 1 Aug 2026</c>).</summary>
    public string Label { get; } = label;

    /// <summary>How late it is, or empty for one that has not come due (<c>3 months due</c>).</summary>
    public string Late { get; } = late;

    /// <summary>True when the bill is late.</summary>
    public bool HasLate => Late.Length > 0;

    /// <summary>What is still owed, as it is shown (<c>AED 120.50</c>).</summary>
    public string Outstanding { get; } = outstanding;

    /// <summary>What is still owed, as an amount.</summary>
    public Money OutstandingAmount { get; } = outstandingAmount;

    /// <summary>The bill's number, its day, and what is still owed, for a screen reader, in one spoken phrase.</summary>
    public string AccessibleName { get; } = accessibleName;

    /// <summary>
    /// The one backing field shared by the setter and SetQuietly, so both paths always agree on
    /// whether the bill is ticked.
    /// </summary>
    private bool isChosen;

    /// <summary>
    /// True while the bill is ticked. Setting it notifies and reports the change through the callback; setting it with
    /// <see cref="SetQuietly"/> only notifies, so the callback does not loop back.
    /// </summary>
    public bool IsChosen
    {
        // Reading the tick has no side effects. Only writes, through the setter or SetQuietly,
        // notify.
        get => isChosen;
        set
        {
            // An unchanged value returns before anything is raised, so assigning the current tick
            // neither notifies the view nor calls the callback. This keeps a binding that writes
            // the value back from reporting a change that never happened.
            if (isChosen == value)
            {
                // Nothing is raised when the value is unchanged.
                return;
            }

            // The field is written before PropertyChanged is raised, so a handler that reads
            // IsChosen gets the new value rather than the old one.
            isChosen = value;
            // Raised before the callback, so the view is already showing the new tick when the
            // callback runs.
            PropertyChanged?.Invoke(this, new(nameof(IsChosen)));

            // Reported only after the field and the notification are both set, so a callback that
            // reads IsChosen or the list of ticked bills already sees the new state. A callback
            // that wants to change other ticks should use SetQuietly, since setting IsChosen on a
            // row from inside its own callback would report again.
            ticked(this);
        }
    }

    /// <summary>Sets the tick without reporting it through the callback.</summary>
    internal void SetQuietly(bool value)
    {
        // The same early return as the setter: setting the tick it already has raises nothing, so
        // a caller can set every row in a loop without spurious notifications.
        if (isChosen == value)
        {
            // Nothing is raised when the value is unchanged.
            return;
        }

        // Unlike the setter, this never calls the callback. That is what lets the owner of the
        // rows tick or untick bills itself, for instance when the amount changes, without each
        // change being reported back to it as if the user had made it.
        isChosen = value;
        // The view is still told of the change, so the tick shown on screen follows a quiet set,
        // even though the callback is not called.
        PropertyChanged?.Invoke(this, new(nameof(IsChosen)));
    }
}

/// <summary>
/// One of the bills the money is being put against, as the supplier page lists it: the bill, what it is for, and how it stands once
/// the money is recorded, every figure already rendered as text.
/// </summary>
/// <param name="BillUid">The bill the money is put against.</param>
/// <param name="Number">The dated bill number (<c>2026-0042</c>).</param>
/// <param name="Detail">What the bill is for (<c>Cigarettes · 29 Jul 2026</c>).</param>
/// <param name="Total">The figure the bill came to.</param>
/// <param name="Paid">What had been paid toward it.</param>
/// <param name="StillOwed">What is still owed once this payment is recorded.</param>
/// <param name="OwedAgain">True when the bill is owing again, so the page notes it.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record PaymentBillRowViewModel(
    Guid BillUid, string Number, string Detail, string Total, string Paid, string StillOwed, bool OwedAgain);

/// <summary>
/// One recorded payment to a supplier, as the application returned it, with rendering left to the view models.
/// </summary>
/// <param name="PaymentUid">The payment the row stands for.</param>
/// <param name="Number">The dated payment number (<c>2026-0042</c>).</param>
/// <param name="SupplierName">The supplier the money was paid to.</param>
/// <param name="Amount">The amount paid.</param>
/// <param name="Advance">The advance the payment left on the supplier's account, zero when there was none.</param>
/// <param name="Credit">The credit involved in the payment, where there was one.</param>
[EditionFeature(Feature.Purchaseing)]
public sealed record SupplierPaid(
    Guid PaymentUid, string Number, string SupplierName, Money Amount, Money Advance, Money? Credit = null);
