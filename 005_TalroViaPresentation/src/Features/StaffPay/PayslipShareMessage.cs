namespace TalroVia.Presentation.Features.StaffPay;


using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

/// <summary>
/// Renders the payslip message as text — the shop, the number, the staff member, the period,
/// each pay line, the net, and the running balances.
/// </summary>
[EditionFeature(Feature.StaffPayAndAttendance)]
public static class PayslipShareMessage
{
    // A true minus sign for negative whole amounts.
    private const char TrueMinus = '−';

    /// <summary>Builds the whole message: headline, the pay lines, the net, and the balances once this slip is counted.</summary>
    /// <param name="wording">Formats money and the pay period.</param>
    /// <param name="shopName">The shop's trading name.</param>
    /// <param name="detail">The prepared payslip.</param>
    public static string Build(PayWording wording, string shopName, PayslipDetail detail)
    {
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(shopName);
        ArgumentNullException.ThrowIfNull(detail);

        var slip = detail.Payslip;
        var rows = new PayWorkingRows(wording);
        var words = wording.Words();
        var lines = new List<string>();
        // Lines go in a fixed order: settled and deducted lines, then the earned total, then owed
        // lines, then allowances and comps, then recoveries.
        foreach (var line in detail.Lines.Where(static each => each.Origin is PayslipLineOrigin.Calculated or PayslipLineOrigin.Correction))
        {
            lines.Add(Line(wording, rows.Row(PayLineFacts.Of(line)).Label, line.Amount));
        }

        // The earned line folds corrections in, so earned 1,000 with corrections −40 prints 960.
        lines.Add(Line(wording, words["line_earned"], slip.Earned + slip.Corrections));
        foreach (var line in detail.Lines.Where(static each => each.Origin == PayslipLineOrigin.Addition))
        {
            lines.Add(Line(wording, rows.Row(PayLineFacts.Of(line)).Label, line.Amount));
        }

        foreach (var line in detail.Lines.Where(static each => each.Origin is PayslipLineOrigin.Deduction or PayslipLineOrigin.Commission))
        {
            lines.Add(Line(wording, rows.Row(PayLineFacts.Of(line)).Label, line.Amount));
        }

        // Recovery and instalment print as negatives and only when above zero, so a zero or
        // negative value adds no line.
        if (slip.Recovered.ScaledUnits > 0)
        {
            lines.Add(Line(wording, words["line_advance_back"], -slip.Recovered));
        }

        if (slip.Instalment.ScaledUnits > 0)
        {
            lines.Add(Line(wording, words["line_instalment"], -slip.Instalment));
        }

        // The balance is the net after the advance recovery and instalment are taken out; with net
        // 500, recovered 100 and instalment 50 it is 350.
        var balance = slip.Net - slip.Recovered - slip.Instalment;
        // A paid amount takes precedence; with nothing paid, a zero or negative balance reads as
        // nothing due and a positive one as paid later.
        var net = slip.Paid.IsZero
            ? balance.IsZero || balance.IsNegative
                ? wording.Text(PayslipShareStringKeys.NetNone)
                : wording.Text(PayslipShareStringKeys.NetLater, ("amount", Amount(wording, balance)))
            : wording.Text(PayslipShareStringKeys.NetPaid, ("amount", Amount(wording, slip.Paid)));
        return wording.Text(
            PayslipShareStringKeys.Message,
            ("shop", shopName),
            ("number", slip.DocumentNumber),
            ("name", slip.StaffName),
            ("period", wording.Range(slip.From, slip.To)),
            ("lines", string.Join('\n', lines)),
            ("net", net),
            ("balance", Balance(wording, detail.BalancesAfter)));
    }

    /// <summary>Renders a money amount: one with a fraction in the full money format, a whole one without decimals and with the currency's affix.</summary>
    /// <param name="wording">Formats money.</param>
    /// <param name="amount">The amount to render.</param>
    /// <returns>The rendered amount.</returns>
    public static string Amount(PayWording wording, Money amount)
    {
        ArgumentNullException.ThrowIfNull(wording);
        // An amount with a fraction goes through the full money format; 12.50 keeps its decimals,
        // 12.00 falls through and prints as a whole number.
        if (amount.ToDecimal() != decimal.Truncate(amount.ToDecimal()))
        {
            return wording.Money(amount);
        }

        var formatter = wording.Formatter;
        // The number is drawn from the absolute value and the sign added after the affix, so −30
        // prints as the minus before the affix rather than between affix and digits.
        var drawn = formatter.Number(Math.Abs(amount.ToDecimal()), 0);
        var decoration = formatter.Profile.Decoration;
        // An empty affix prints the bare number; otherwise the affix sits before or after it with
        // one space.
        var number = string.IsNullOrEmpty(decoration.Affix) ? drawn : decoration.Before ? decoration.Affix + " " + drawn : drawn + " " + decoration.Affix;
        return amount.ToDecimal() < 0 ? TrueMinus + number : number;
    }

    /// <summary>
    /// Negative amounts choose the minus template and pass the magnitude, so the sign is never
    /// written twice.
    /// </summary>
    private static string Line(PayWording wording, string label, Money amount)
        => wording.Text(
            amount.IsNegative ? PayslipShareStringKeys.LineMinus : PayslipShareStringKeys.Line,
            ("label", label),
            ("amount", Amount(wording, amount.IsNegative ? -amount : amount)));

    private static string Balance(PayWording wording, PayBalances after)
    {
        var owed = new List<string>();
        if (after.Owed.ScaledUnits > 0)
        {
            owed.Add(wording.Text(PayslipShareStringKeys.BalanceOwed, ("amount", Amount(wording, after.Owed))));
        }

        if (after.Advance.ScaledUnits > 0)
        {
            owed.Add(wording.Text(PayslipShareStringKeys.BalanceAdvance, ("amount", Amount(wording, after.Advance))));
        }

        if (after.Loan.ScaledUnits > 0)
        {
            owed.Add(wording.Text(PayslipShareStringKeys.BalanceLoan, ("amount", Amount(wording, after.Loan))));
        }

        // With no positive balance left the message says the account is clear; otherwise each
        // balance takes its own line.
        return owed.Count == 0 ? wording.Text(PayslipShareStringKeys.BalanceClear) : string.Join('\n', owed);
    }
}
