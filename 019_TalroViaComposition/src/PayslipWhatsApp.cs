using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Help;

namespace TalroVia.Composition;

/// <summary>
/// The payslip WhatsApp hand-off: the staff phone as the recipient and the
/// generated share message as the text, opened through the WhatsApp
/// hand-off for the cashier to confirm.
/// </summary>
[EditionFeature(Feature.StaffManagement)]
internal static class PayslipWhatsApp
{
    /// <summary>The fewest digits an international number, country code
    /// included, may have.</summary>
    private const int MinimumDigits = 11;

    /// <summary>
    /// Upper bound on the digits, country code included.
    /// </summary>
    private const int MaximumDigits = 15;

    /// <summary>
    /// The staff phone as international dial digits, with 92 as the country
    /// code for a national number, prefixed with a plus. False when the
    /// result is not all digits or its length is out of bounds.
    /// </summary>
    internal static bool TryInternational(string phone, out string international)
    {
        ArgumentNullException.ThrowIfNull(phone);
        // For a national number "92" becomes the country code; e.g. 11 digits such as 923001234567
        // is 12 and passes, becoming "+923001234567".
        string digits = SupportLink.ToDialDigits(phone, "92");
        // The digit check also rejects whatever the conversion left that is not an ASCII digit.
        bool valid = digits.Length is >= MinimumDigits and <= MaximumDigits
            && digits.All(char.IsAsciiDigit);
        international = valid ? "+" + digits : string.Empty;
        return valid;
    }

    /// <summary>
    /// Opens the hand-off for one payslip: a bad number when the phone cannot
    /// be read as international, otherwise whether the hand-off opened.
    /// </summary>
    internal static async Task<PayslipOpenResult> OpenAsync(
        Func<TopLevel?> topLevel, string phone, string message)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        ArgumentNullException.ThrowIfNull(message);
        // A null phone is read as empty and so reported as BadNumber, not thrown.
        if (!TryInternational(phone ?? string.Empty, out string international))
        {
            return PayslipOpenResult.BadNumber;
        }
        // ConfigureAwait(true) returns to the caller's context, as the UI callers of this method
        // expect.
        bool opened = await WhatsAppHandOff.OpenAsync(topLevel, international, message)
            .ConfigureAwait(true);
        return opened ? PayslipOpenResult.Opened : PayslipOpenResult.NotOpened;
    }
}
