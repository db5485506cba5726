using System.Net.Mail;
using System.Text;

namespace TalroVia.Presentation.Help;

public static class SupportLink
{

    private const string DefaultCountryCode = "92";
    private const string InternationalPrefix = "00";
    private const char TrunkPrefix = '0';
    private const int MinimumDialDigits = 7;
    private const string MailToScheme = "mailto";
    private const string HttpsScheme = "https";
    private const string WhatsAppScheme = "whatsapp";
    private const string WhatsAppWebHost = "wa.me";
    private const string SubjectSeparator = " ";

    /// <summary>
    /// Only ASCII digits of both arguments are used, so spaces, dashes, brackets and a plus sign
    /// are dropped first.
    /// </summary>
    public static string ToDialDigits(string displayNumber, string countryCode = DefaultCountryCode)
    {
        ArgumentNullException.ThrowIfNull(displayNumber);
        ArgumentNullException.ThrowIfNull(countryCode);

        var country = AsciiDigitsOf(countryCode);
        var number = AsciiDigitsOf(displayNumber);

        // Example: "0092 300 1234567" becomes "923001234567".
        if (number.StartsWith(InternationalPrefix, StringComparison.Ordinal))
        {
            // 00 is the international prefix; dropping it leaves the number
            // with its own country code.
            return number[InternationalPrefix.Length..];
        }

        // Example with the default country: "0300-1234567" becomes "923001234567".
        if (number.Length > 0 && number[0] == TrunkPrefix)
        {
            // A leading ZERO is the in-country trunk prefix - it is not part
            // of the international number. Strip it and prepend the country.
            return country + number[1..];
        }

        // A number already starting with the country digits is returned as is, so "923001234567"
        // is not prefixed twice; an empty country code also leaves the number unchanged.
        if (country.Length > 0 && !number.StartsWith(country, StringComparison.Ordinal))
        {
            // A local number without the trunk prefix; prepend the country.
            return country + number;
        }

        return number;
    }

    public static bool TryWhatsAppUris(string displayNumber, out Uri? appUri, out Uri? webUri)
    {
        // whatsapp:// is NEVER offered on its own. Many systems report the
        // scheme as handled, so it would fail SILENTLY.
        ArgumentNullException.ThrowIfNull(displayNumber);

        appUri = null;
        webUri = null;

        // Checked on the raw digit count before any prefix is removed or added, so the limit of
        // seven applies to what was typed.
        if (AsciiDigitsOf(displayNumber).Length < MinimumDialDigits)
        {
            return false;
        }

        // The default country code is always used here.
        var digits = ToDialDigits(displayNumber);

        // Both links carry the same digits, so the caller can fall back to the web link when the
        // app link does nothing.
        appUri = new Uri($"{WhatsAppScheme}://send?phone={digits}", UriKind.Absolute);
        webUri = new Uri($"{HttpsScheme}://{WhatsAppWebHost}/{digits}", UriKind.Absolute);
        return true;
    }

    public static bool TryMailTo(string address, string version, string deviceId, out Uri? uri)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(deviceId);

        uri = null;

        if (!LooksLikeEmail(address))
        {
            return false;
        }

        // The subject carries the version and the device ID, so the
        // recipient never asks the owner to type them in.
        var subject = $"{version}{SubjectSeparator}{deviceId}";

        // @ stays literal in the address.
        var encodedAddress = Uri.EscapeDataString(address).Replace("%40", "@", StringComparison.Ordinal);

        // Returns false with a null uri when the assembled text is not a valid absolute URI.
        return Uri.TryCreate(
            $"{MailToScheme}:{encodedAddress}?subject={Uri.EscapeDataString(subject)}",
            UriKind.Absolute,
            out uri);
    }

    /// <summary>
    /// Only mailto, https and whatsapp are allowed, compared case-insensitively; relative URIs are
    /// always refused.
    /// </summary>
    public static bool IsPermittedScheme(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!uri.IsAbsoluteUri)
        {
            return false;
        }

        return string.Equals(uri.Scheme, MailToScheme, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, HttpsScheme, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, WhatsAppScheme, StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikeEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!MailAddress.TryCreate(value, out var parsed))
        {
            return false;
        }

        // Reject display-name forms ("Owner <a@b.co>") - only a bare
        // address is openable as an email link.
        return string.Equals(parsed.Address, value, StringComparison.Ordinal);
    }

    public static bool LooksLikePhone(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var digits = 0;

        foreach (var ch in value)
        {
            if (char.IsAsciiDigit(ch))
            {
                digits++;
                continue;
            }

            // Only the conventional display separators are accepted; a letter
            // or any other mark means this is not a reachable number.
            if (ch is not (' ' or '(' or ')' or '+' or '-'))
            {
                return false;
            }
        }

        // Example: "+92 (300) 123-4567" has twelve digits and passes; "123-456" has six and fails.
        return digits >= MinimumDialDigits;
    }

    private static string AsciiDigitsOf(string value)
    {
        // ASCII only, deliberately: Arabic-Indic and Persian digits are not
        // valid in a tel or wa.me URI regardless of what the handler does.
        var builder = new StringBuilder(value.Length);

        foreach (var ch in value)
        {
            if (char.IsAsciiDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }
}
