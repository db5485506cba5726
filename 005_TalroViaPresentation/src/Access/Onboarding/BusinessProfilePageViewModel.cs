using System;
using System.Collections.Generic;
using System.Globalization;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Input;
using TalroVia.Core.Input;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>The Business-profile step: business name, owner, city, address (skippable), mobile,
/// computer name, and the tax registration where the base country has one. The base country's
/// mobile pattern gates the mobile field.</summary>
public sealed class BusinessProfilePageViewModel : AccessPageViewModel
{
    private readonly CountryPreset _country;

    public BusinessProfilePageViewModel(
        IAccessSetupFlow flow, TalroVia.Presentation.Localisation.ILocaliser localiser, CountryPresets presets)
        : base(flow, localiser)
    {
        ArgumentNullException.ThrowIfNull(presets);

        var state = flow.Current;
        // An unknown or missing country code falls back to the Pakistan row; only a table without
        // that row throws.
        _country = presets.Find(state.CountryCode)
            ?? presets.Find("PK")
            ?? throw new InvalidOperationException("The country preset table has no Pakistan row.");

        BusinessName = new InputField(InputRules.For(InputKind.BusinessName), localiser, isRequired: true);
        OwnerName = new InputField(InputRules.For(InputKind.OwnerName), localiser, isRequired: true);
        City = new InputField(InputRules.For(InputKind.City), localiser, isRequired: true);
        Address = new InputField(InputRules.For(InputKind.Address), localiser, isRequired: false);
        // Computer name is restored from the flow state on its own, even when no profile was
        // saved.
        ComputerName = new InputField(AccessComputerName.Rule, localiser, isRequired: false)
        {
            Text = state.ComputerName ?? string.Empty,
        };
        Mobile = new InputField(InputRules.Mobile(_country.Mobile), localiser, isRequired: true)
        {
            MessageOverride = verdict => verdict.Problem != InputProblem.MobilePattern ? null : MobileRefusal(),
        };

        var taxPreset = _country.TaxRegistration;
        if (taxPreset is not null)
        {
            Tax = new InputField(new TaxRegistrationRule(taxPreset), localiser, isRequired: false)
            {
                MessageOverride = verdict => verdict.Problem != InputProblem.Format
                    ? null
                    : Text(
                        AccessOnboardingStringKeys.ProfileTaxRefused,
                        ("label", taxPreset.Label),
                        ("example", taxPreset.Example)),
            };
        }

        var saved = state.Profile;
        if (saved is not null)
        {
            BusinessName.Text = saved.Name;
            OwnerName.Text = saved.OwnerName;
            City.Text = saved.City;
            Address.Text = saved.Address ?? string.Empty;
            // A saved number from another dialling code shows blank rather than a wrongly split
            // local part.
            Mobile.Text = ShownMobile(saved.MobileE164);
            if (Tax is not null && saved.TaxRegistration is { } registration)
            {
                Tax.Text = registration.Value;
            }
        }

        // Runs after the saved answers are restored, so it sees the restored text.
        Resolve();
    }

    public override int CurrentStep => 4;

    public InputField BusinessName { get; }

    public InputField OwnerName { get; }

    public InputField City { get; }

    public InputField Address { get; }

    public InputField ComputerName { get; }

    public string ComputerNameLabel => Text(AccessOnboardingStringKeys.ComputerName);

    public string ComputerNamePlaceholder => Text(AccessOnboardingStringKeys.ComputerNamePlaceholder);

    public InputField Mobile { get; }

    /// <summary>The country's tax registration, or <c>null</c> for a country without a tax
    /// registration preset - the page then hides the field and submits none.</summary>
    public InputField? Tax { get; }

    public bool ShowsTax => Tax is not null;

    /// <summary>The base country's mobile pattern - the page hands this to the widget so it can
    /// format as the shopkeeper types.</summary>
    public MobileNumberPattern MobilePattern => _country.Mobile;

    /// <summary>The base country's named cities, as the suggestion seed.</summary>
    public IReadOnlyList<string> Cities => _country.Cities;

    public string Heading => Text(AccessOnboardingStringKeys.ProfileHeading);

    public string BusinessNameLabel => Required(AccessOnboardingStringKeys.ProfileBusinessName);

    /// <summary>The bare field name, next to the required label above.</summary>
    public string BusinessNameName => Text(AccessOnboardingStringKeys.ProfileBusinessName);

    public string BusinessNameHint => Text(AccessOnboardingStringKeys.ProfileBusinessNameHint);

    public string OwnerNameLabel => Required(AccessOnboardingStringKeys.ProfileOwnerName);

    public string OwnerNameName => Text(AccessOnboardingStringKeys.ProfileOwnerName);

    public string CityLabel => Required(AccessOnboardingStringKeys.ProfileCity);

    public string CityName => Text(AccessOnboardingStringKeys.ProfileCityName);

    /// <summary>Optional, so unsuffixed.</summary>
    public string AddressLabel => Text(AccessOnboardingStringKeys.ProfileAddress);

    public string MobileLabel => Required(AccessOnboardingStringKeys.ProfileMobile);

    public string MobileName => Text(AccessOnboardingStringKeys.ProfileMobile);

    /// <summary>The digit-count hint for a variable-length country; a fixed-length country
    /// shows nothing.</summary>
    public string MobileHint =>
        _country.Mobile is { IsVariableLength: true } p
            ? Text(p.DigitCount - p.MinDigitCount == 1
                    ? AccessOnboardingStringKeys.ProfileMobileHintTwo
                    : AccessOnboardingStringKeys.ProfileMobileHintRange,
                ("min", p.MinDigitCount.ToString(CultureInfo.InvariantCulture)),
                ("max", p.DigitCount.ToString(CultureInfo.InvariantCulture)),
                ("example", _country.MobileExampleNational))
            : string.Empty;

    public string TaxLabel => _country.TaxRegistration?.Label ?? string.Empty;

    public string TaxPlaceholder =>
        _country.TaxRegistration is { } preset
            ? Text(
                AccessOnboardingStringKeys.ProfileTaxPlaceholder,
                ("label", preset.Label))
            : string.Empty;

    /// <summary>Commits the form when every field passes its check. The mobile number goes as
    /// E.164 with the country's pattern; the tax registration goes only when filled.</summary>
    public bool Continue()
    {
        // Tax is checked only where the country has a registration, and the field order here is
        // the order they are checked in.
        var fields = Tax is null
            ? new[] { BusinessName, OwnerName, City, Address, Mobile, ComputerName }
            : new[] { BusinessName, OwnerName, City, Address, Mobile, Tax, ComputerName };
        if (!InputForm.Check(fields))
        {
            return false;
        }

        // A number that passes the field check but cannot be turned into E.164 still stops the
        // commit.
        var e164 = _country.Mobile.ToE164(Mobile.Text);
        if (e164 is null)
        {
            return false;
        }

        var address = Address.Text.Trim();

        // The country's kind name in lower case with the trimmed value. Invariant lower-casing,
        // so a Turkish culture cannot fold the kind's I to a dotless ı.
        var tax = _country.TaxRegistration is { } preset && Tax!.Text.Trim().Length > 0
            ? new TaxRegistration(preset.Kind.ToString().ToLowerInvariant(), Tax.Text.Trim())
            : null;

        var profile = new AccessBusinessProfile(
            BusinessName.Text.Trim(),
            OwnerName.Text.Trim(),
            City.Text.Trim(),
            Address: address.Length == 0 ? null : address,
            MobileE164: e164,
            TaxRegistration: tax);

        // Computer name goes untrimmed, unlike the profile fields.
        return Apply(new AccessFlowEvent.ProfileEntered(profile, ComputerName.Text)).Accepted;
    }

    /// <summary>Server-refusal line: the refusal lands under the field the server's path names,
    /// under the business name when no other field matches, and that field takes focus.</summary>
    public void ShowServerRefusal(string field)
    {
        ArgumentNullException.ThrowIfNull(field);

        InputField target;
        // Matching is by ordinal prefix, so deeper paths under a field still land on it.
        if (field.StartsWith("/profile/owner", StringComparison.Ordinal))
        {
            target = OwnerName;
        }
        else if (field.StartsWith("/profile/city", StringComparison.Ordinal))
        {
            target = City;
        }
        else if (field.StartsWith("/profile/address", StringComparison.Ordinal))
        {
            target = Address;
        }
        else if (field.StartsWith("/profile/phone", StringComparison.Ordinal)
                 || field.StartsWith("/profile/mobile", StringComparison.Ordinal))
        {
            target = Mobile;
        }
        else if (field.StartsWith("/profile/tax", StringComparison.Ordinal) && Tax is not null)
        {
            target = Tax;
        }
        else if (field.StartsWith("/device/computer_name", StringComparison.Ordinal))
        {
            target = ComputerName;
        }
        else
        {
            // Any unmatched path, including an empty one, lands on the business name.
            target = BusinessName;
        }

        target.Refuse(Text(AccessFinishingStringKeys.FieldRefused));
        target.RequestFocus();
    }

    /// <summary>The mobile refusal line, demonym first with an example number; a country
    /// without a demonym is named instead.</summary>
    private string MobileRefusal()
    {
        var demonym = _country.Demonym;
        // An empty demonym is treated like a missing one, which also keeps the first-letter check
        // from indexing an empty string.
        if (demonym is null || demonym.Length == 0)
        {
            return Text(
                AccessOnboardingStringKeys.ProfileMobileRefusedCountry,
                ("country", _country.Name),
                ("example", _country.MobileExampleNational));
        }

        return Text(
            BeginsWithVowel(demonym)
                ? AccessOnboardingStringKeys.ProfileMobileRefusedAn
                : AccessOnboardingStringKeys.ProfileMobileRefused,
            ("demonym", demonym),
            ("example", _country.MobileExampleNational));
    }

    /// <summary>A, E, I and O pick the "an" article: "An Emirati", not "A Emirati".</summary>
    private static bool BeginsWithVowel(string demonym) =>
        char.ToUpperInvariant(demonym[0]) is 'A' or 'E' or 'I' or 'O';

    private string Required(ResourceKey label) =>
        Text(AccessOnboardingStringKeys.RequiredLabel, ("label", Text(label)));

    /// <summary>Returns the local part of a stored E.164 number in the current country's
    /// pattern; a number with another dialling code shows blank.</summary>
    private string ShownMobile(string e164)
    {
        var pattern = _country.Mobile;
        // The dialling code is matched by ordinal prefix and cut off, so the display sees only the
        // local digits; for example, a code of length 3 drops the first three characters.
        return e164.StartsWith(pattern.DiallingCode, StringComparison.Ordinal)
            ? pattern.Display(e164[pattern.DiallingCode.Length..])
            : string.Empty;
    }
}
