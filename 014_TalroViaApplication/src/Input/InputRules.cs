using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Localisation;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Input;

/// <summary>
/// Where the rule table crosses into Application.
///
/// <para>
/// Core owns the generic rules; Domain owns the rules that enforce a Domain type's own invariant, and
/// Core cannot see them. This class can, because Domain depends on Core and never the reverse, so both
/// are registered here.
/// </para>
/// </summary>
public static class InputRules
{
    /// <summary>
    /// Rules that take no parameter are built once and shared, so every request for a kind gets the
    /// same instance.
    /// </summary>
    private static readonly IInputRule BarcodeRule = new BarcodeInputRule();

    private static readonly IInputRule CodeRule = new CodeRule(InputKind.Code, 64);

    private static readonly IInputRule SerialRule = new CodeRule(InputKind.Serial, 64);
    private static readonly IInputRule PersonNameRule = new NameRule(InputKind.PersonName);
    private static readonly IInputRule BusinessNameRule = new NameRule(InputKind.BusinessName);
    private static readonly IInputRule ProductNameRule = new NameRule(InputKind.ProductName);
    private static readonly IInputRule PlaceNameRule = new NameRule(InputKind.PlaceName);
    private static readonly IInputRule ActivationCodeRule = new ActivationCodeRule();
    private static readonly IInputRule UsernameRule = new UsernameRule();
    /// <summary>
    /// This is not readonly because it is replaced whenever the shop's national identity preset
    /// changes.
    /// </summary>
    private static CnicRule? shopIdentity;

    private static readonly IInputRule PhoneRule = new PhoneRule();
    private static readonly IInputRule NtnRule = new NtnRule();
    private static readonly IInputRule StrnRule = new StrnRule();
    private static readonly IInputRule EmailRule = new EmailRule();
    private static readonly IInputRule AddressRule = new TextRule(InputKind.Address, maximumLength: 500, multiline: true, tidy: TextTidy.Lines);
    private static readonly IInputRule FreeTextRule = new TextRule(InputKind.FreeText, maximumLength: 500, multiline: false, tidy: TextTidy.SingleLine);
    private static readonly IInputRule NotesRule = new TextRule(InputKind.Notes, maximumLength: 1000, multiline: true, tidy: TextTidy.Lines);
    private static readonly IInputRule SearchRule = new TextRule(InputKind.Search, maximumLength: 128, multiline: false, tidy: TextTidy.None);
    private static readonly IInputRule InvoiceLookupRule = new CodeRule(InputKind.InvoiceNumber, maximumLength: 32);

    /// <summary>
    /// This must be declared before any use of For; static fields initialise in textual order.
    /// </summary>
    private static readonly Dictionary<InputKind, IInputRule> DeviceRules = BuildDeviceRules();

    /// <summary>
    /// The rule for a list of device codes, optionally of one entry kind.
    /// </summary>
    public static IInputRule DeviceCodeList(DeviceCodeKind? entry = null)
    {
        return new DeviceCodeListRule(entry);
    }

    private static Dictionary<InputKind, IInputRule> BuildDeviceRules()
    {
        var rules = new Dictionary<InputKind, IInputRule>();
        AddDeviceRules(rules);

        // Bounded code fallbacks for any device kind not registered above.
        rules.TryAdd(InputKind.Imei, new CodeRule(InputKind.Imei, 64));
        rules.TryAdd(InputKind.MacAddress, new CodeRule(InputKind.MacAddress, 64));
        return rules;
    }

    private static void AddDeviceRules(Dictionary<InputKind, IInputRule> rules)
    {
        rules[InputKind.Imei] = new ImeiRule();
        rules[InputKind.MacAddress] = new MacAddressRule();
    }

    private static Dictionary<InputKind, IInputRule> BuildLanRules()
    {
        var rules = new Dictionary<InputKind, IInputRule>();
        AddLanRules(rules);

        // A bounded code fallback for the pairing code if it was not registered above.
        rules.TryAdd(InputKind.PairingCode, new CodeRule(InputKind.PairingCode, 11));
        return rules;
    }

    private static void AddLanRules(Dictionary<InputKind, IInputRule> rules)
    {
        rules[InputKind.PairingCode] = new PairingCodeRule();
    }

    /// <summary>
    /// This field sits below the methods but above nothing that reads it during static
    /// initialisation, so its order is safe for For.
    /// </summary>
    private static readonly Dictionary<InputKind, IInputRule> LanRules = BuildLanRules();

    /// <summary>The rule for a kind whose table takes no parameter.</summary>
    public static IInputRule For(InputKind kind)
    {
        return kind switch
        {
            InputKind.Barcode => BarcodeRule,
            InputKind.Code => CodeRule,
            InputKind.Serial => SerialRule,

            InputKind.Imei or InputKind.MacAddress when DeviceRules.TryGetValue(kind, out var device) => device,

            InputKind.PersonName => PersonNameRule,
            InputKind.BusinessName => BusinessNameRule,

            InputKind.ProductName => ProductNameRule,
            InputKind.PlaceName => PlaceNameRule,

            InputKind.ActivationCode => ActivationCodeRule,
            InputKind.PairingCode when LanRules.TryGetValue(kind, out var lan) => lan,

            InputKind.Username => UsernameRule,
            InputKind.Phone => PhoneRule,
            InputKind.ShopIdentity => ShopIdentityRule(),
            InputKind.Ntn => NtnRule,
            InputKind.Strn => StrnRule,
            InputKind.Email => EmailRule,
            InputKind.Address => AddressRule,
            InputKind.FreeText => FreeTextRule,
            InputKind.Notes => NotesRule,
            InputKind.Search => SearchRule,
            InputKind.InvoiceNumber => InvoiceLookupRule,

            _ => throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "This kind depends on the shop's configuration; build it with its factory."),
        };
    }

    /// <summary>
    /// The national identity rule for the shop's current preset. One rule is held per preset and
    /// rebuilt only when the preset changes.
    /// </summary>
    private static CnicRule ShopIdentityRule()
    {
        // The preset is read once, so the comparison and the rebuild both use the same value.
        var preset = ShopNationalId.Current;
        // The volatile read pairs with the write below, so another thread never sees a
        // half-published rule.
        var cached = Volatile.Read(in shopIdentity);
        // The preset is compared by reference, so an equal but distinct preset object still causes
        // a rebuild.
        if (cached is null || !ReferenceEquals(cached.Preset, preset))
        {
            // Two threads may both rebuild here; either result is valid for the same preset, so
            // the last write wins harmlessly.
            cached = new CnicRule(preset);
            Volatile.Write(ref shopIdentity, cached);
        }

        return cached;
    }

    /// <summary>Whether a kind's table takes no parameter and may be requested as one.</summary>
    public static bool IsParameterless(InputKind kind)
    {
        // The kinds before Barcode and the block from PaymentReference up to PlaceName are built by
        // factories that take parameters.
        return !((kind > 0 && kind < InputKind.Barcode)
            || (kind >= InputKind.PaymentReference && kind < InputKind.PlaceName));
    }

    // ------------------------------------------------------------------
    // Configured rules — built by factories because their reading depends on the caller's profile,
    // unit or policy.
    // ------------------------------------------------------------------

    /// <summary>
    /// A money field's rule, in the shop's money profile.
    /// </summary>
    /// <remarks>
    /// The profile is passed in rather than read from the calling thread's culture.
    /// </remarks>
    public static IInputRule Money(
        FormatProfile profile,
        bool allowNegative = false,
        bool allowZero = true,
        decimal? minimum = null,
        decimal? maximum = null,
        bool allowExpressions = true,
        int? decimalPlaces = null)
    {
        // With no limits set, zero is allowed, negatives are not, and expressions are accepted.
        return NumericRule.Money(profile, allowNegative, allowZero, minimum, maximum, allowExpressions, decimalPlaces);
    }

    /// <summary>A quantity field's rule, in the shop's measurement profile and the unit it reads in.</summary>
    public static IInputRule Quantity(FormatProfile profile, Unit unit, bool allowNegative = false)
    {
        // Expressions are always turned off for quantities, unlike money.
        return NumericRule.Quantity(profile, unit, allowNegative, false);
    }

    /// <summary>
    /// A short label code's rule: up to four characters on a single line, upper-cased.
    /// </summary>
    public static IInputRule LabelCode()
    {
        // This reports as FreeText, so it cannot be told apart from free text by its kind.
        return new TextRule(InputKind.FreeText, maximumLength: 4, multiline: false, tidy: TextTidy.SingleLineUppercase);
    }

    /// <summary>
    /// A single-line free text rule bounded by a column's length cap.
    /// </summary>
    public static IInputRule ShortText(int maxLength)
    {
        // The caller's cap is passed through without a check.
        return new TextRule(InputKind.FreeText, maximumLength: maxLength, multiline: false, tidy: TextTidy.SingleLine);
    }

    /// <summary>A percent field's rule, in the shop's measurement profile.</summary>
    public static IInputRule Percent(FormatProfile profile)
    {
        return NumericRule.Percent(profile);
    }

    /// <summary>A whole-count field's rule. <paramref name="minimum"/> null means no floor.</summary>
    public static IInputRule WholeNumber(FormatProfile profile, long? minimum = null, long? maximum = null, bool allowNegative = false)
    {
        return NumericRule.WholeNumber(profile, minimum, maximum, allowNegative);
    }

    /// <summary>
    /// A local date field's rule, optionally bounded by <paramref name="earliest"/> and <paramref name="latest"/>.
    /// </summary>
    public static IInputRule Date(FormatProfile profile, DateOnly? earliest = null, DateOnly? latest = null)
    {
        return new DateRule(profile, earliest, latest);
    }

    /// <summary>A credential PIN's rule, in the shop's composition floor.</summary>
    public static IInputRule Pin(CredentialPolicy policy, bool settingNew = false)
    {
        return new PinRule(policy, settingNew);
    }

    /// <summary>A login password's rule, in the shop's composition floor.</summary>
    public static IInputRule Password(CredentialPolicy policy, bool settingNew = false)
    {
        return new PasswordRule(policy, settingNew);
    }

    /// <summary>A customer's mobile number's rule, in the profile the shop chose.</summary>
    public static IInputRule Mobile(MobileNumberPattern pattern)
    {
        return new MobileNumberRule(pattern);
    }

    /// <summary>
    /// A payment reference's rule, by its column code.
    /// </summary>
    /// <remarks>
    /// Card last four digits and cheque numbers get a digits-only rule, a bank name is a business name,
    /// and every other reference is a generic code bounded at 64 characters.
    /// </remarks>
    public static IInputRule PaymentReference(string code)
    {
        ArgumentNullException.ThrowIfNull(code);

        // The match is exact and case-sensitive; an unknown or differently cased code gets the
        // generic 64-character rule.
        return code switch
        {
            // The last four digits of a card.
            "card_last4" => new DigitsRule(InputKind.PaymentReference, 4, false, true, 4, true),

            // A cheque number: digits only, bounded at 12.
            "cheque_number" => new DigitsRule(InputKind.PaymentReference, 12, false, false, null, true),

            "bank_name" => BusinessNameRule,

            _ => new CodeRule(InputKind.PaymentReference, maximumLength: 64),
        };
    }
}
