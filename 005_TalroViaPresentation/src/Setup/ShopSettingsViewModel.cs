using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Application.Input;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The shop's own identity as Setup edits it: its names, contact lines and address, the logo the
/// receipts print, this branch's code, and the business type with the presets that come with it.
/// Edits are held until <see cref="SaveAsync"/> / <see cref="SaveBranchAsync"/>; the logo takes
/// effect on the held profile as it is chosen and is written with the profile.
/// </summary>
public sealed class ShopSettingsViewModel
{
    /// <summary>The printed width of the logo on an 80 mm roll, in dots.</summary>
    private const int WideDots = 576;

    /// <summary>The printed width of the logo on a 58 mm roll, in dots.</summary>
    private const int NarrowDots = 384;

    /// <summary>The largest logo file taken, in bytes.</summary>
    private const int MostLogoBytes = 2 * 1024 * 1024;

    private readonly ILocaliser localiser;
    private readonly IBusinessProfileStore profiles;
    private readonly IBranchStore branches;
    private readonly BusinessConfiguration configuration;
    private readonly BusinessTypePresetApplier presets;
    private readonly IBusinessTypeVocabulary vocabulary;
    private readonly Func<UserActor> actor;
    private readonly Guid branchUid;
    private readonly Func<string?> licensedName;
    private readonly Func<string> licensedEmail;
    private readonly Func<bool> multibranch;
    private readonly BusinessTypeCatalogueApplier? catalogueApplier;

    private BusinessProfile saved = new();
    private Branch? branch;
    private byte[]? logo;
    private string? logoType;
    private string? logoFile;
    private MonochromeBitmap? wide;
    private MonochromeBitmap? narrow;
    private IImage? original;

    public ShopSettingsViewModel(
        ILocaliser localiser,
        IBusinessProfileStore profiles,
        IBranchStore branches,
        BusinessConfiguration configuration,
        BusinessTypePresetApplier presets,
        IBusinessTypeVocabulary vocabulary,
        Func<UserActor> actor,
        Guid branchUid,
        Func<string?>? licensedName = null,
        Func<string>? licensedEmail = null,
        Func<bool>? multibranch = null,
        BusinessTypeCatalogueApplier? catalogueApplier = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(branches);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(vocabulary);
        ArgumentNullException.ThrowIfNull(actor);
        this.localiser = localiser;
        this.profiles = profiles;
        this.branches = branches;
        this.configuration = configuration;
        this.presets = presets;
        this.vocabulary = vocabulary;
        this.actor = actor;
        this.branchUid = branchUid;
        this.licensedName = licensedName ?? (() => null);
        this.licensedEmail = licensedEmail ?? (() => string.Empty);
        this.multibranch = multibranch ?? (() => false);
        this.catalogueApplier = catalogueApplier;

        Name = Field(InputRules.For(InputKind.BusinessName));
        LegalName = Field(InputRules.For(InputKind.BusinessName));
        Phone = Field(InputRules.For(InputKind.Phone));
        Email = Field(InputRules.For(InputKind.Email));
        Website = Field(InputRules.For(InputKind.FreeText));
        Address = Field(InputRules.For(InputKind.Address));
        City = Field(InputRules.For(InputKind.City));
        Province = Field(InputRules.For(InputKind.PlaceName));
        BranchCode = Field(InputRules.For(InputKind.Code));
    }

    /// <summary>Raised whenever a field, the logo or the saved state changes.</summary>
    public event EventHandler? Edited;

    public InputField Name { get; }
    public InputField LegalName { get; }
    public InputField Phone { get; }
    public InputField Email { get; }
    public InputField Website { get; }
    public InputField Address { get; }
    public InputField City { get; }
    public InputField Province { get; }
    public InputField BranchCode { get; }

    /// <summary>The shop's last answer, in words; empty until something was saved or refused.</summary>
    public string Status { get; private set; } = string.Empty;

    /// <summary>The branch code's last answer, in words.</summary>
    public string BranchStatus { get; private set; } = string.Empty;

    /// <summary>The email the copy was licensed to, as last read.</summary>
    public string LicensedEmail { get; private set; } = string.Empty;

    /// <summary>The business type the stored profile carries.</summary>
    public BusinessType SavedBusinessType => BusinessTypes.Parse(saved.Sector);

    /// <summary>Whether the branch code is shown: only a business with more than one branch names them.</summary>
    public bool ShowsBranch => multibranch() && branch is not null;

    public bool IsProfileDirty =>
        new[] { "name", "legal", "phone", "email", "website", "address", "city", "province" }.Any(IsFieldEdited);

    public bool IsBranchCodeEdited => branch is not null && !string.Equals(BranchCode.Text.Trim(), branch.Code, StringComparison.Ordinal);

    public bool IsLogoEdited =>
        !string.Equals(logoType, saved.LogoMediaType, StringComparison.Ordinal)
        || !(logo ?? []).AsSpan().SequenceEqual(saved.Logo ?? []);

    // ---- the logo -------------------------------------------------------------------------

    /// <summary>The logo as the 80 mm receipt prints it.</summary>
    public IImage? LogoPreview => wide is null ? null : MonochromeBitmapImage.Draw(wide);

    /// <summary>The logo as the 58 mm receipt prints it.</summary>
    public IImage? LogoPreviewNarrow => narrow is null ? null : MonochromeBitmapImage.Draw(narrow);

    /// <summary>The chosen picture itself.</summary>
    public IImage? LogoOriginal => original;

    public string LogoFileName => logoFile ?? string.Empty;

    /// <summary>The picture's size in pixels and kilobytes.</summary>
    public string LogoFileDetail => original is Bitmap bitmap && logo is not null
        ? localiser.Text(SetupBusinessStringKeys.LogoFileDetail, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["width"] = bitmap.PixelSize.Width.ToString(CultureInfo.InvariantCulture),
            ["height"] = bitmap.PixelSize.Height.ToString(CultureInfo.InvariantCulture),
            ["kb"] = Math.Max(1, logo.Length / 1024).ToString(CultureInfo.InvariantCulture),
        })
        : string.Empty;

    public string LogoCaptionWide => localiser.Text(SetupBusinessStringKeys.LogoCaptionWide);

    public string LogoCaptionNarrow => localiser.Text(SetupBusinessStringKeys.LogoCaptionNarrow);

    /// <summary>The logo as it stands, to put back with <see cref="RestoreLogo"/>.</summary>
    public (byte[]? Bytes, string? Type, string? File) CaptureLogo() => (logo, logoType, logoFile);

    /// <summary>
    /// Takes a picture as the logo when it is small enough and prints as something; otherwise the
    /// logo stays as it was and <see cref="Status"/> says why.
    /// </summary>
    public bool ChooseLogo(byte[] bytes, string mediaType, string fileName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0 || bytes.Length > MostLogoBytes)
        {
            Say(SettingsStringKeys.ShopLogoSize);
            return false;
        }

        if (ReceiptLogo.Render(bytes, WideDots) is null)
        {
            Say(SettingsStringKeys.ShopLogoUnreadable);
            return false;
        }

        PutLogo(bytes, mediaType, fileName);
        Status = string.Empty;
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void RemoveLogo()
    {
        PutLogo(null, null, null);
        Edited?.Invoke(this, EventArgs.Empty);
    }

    public void RestoreLogo((byte[]? Bytes, string? Type, string? File) before)
    {
        PutLogo(before.Bytes, before.Type, before.File);
        Edited?.Invoke(this, EventArgs.Empty);
    }

    // ---- reading and writing ----------------------------------------------------------------

    /// <summary>Reads the stored profile, this branch and the licence's email, and renders the logo, off the screen's thread.</summary>
    public Task<ShopReading> ReadAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var profile = profiles.Read() ?? new BusinessProfile();
        var here = branches.Find(branchUid);
        var bytes = profile.Logo ?? [];
        return new ShopReading(
            profile,
            here?.Name,
            here?.Code,
            licensedEmail(),
            ReceiptLogo.Render(bytes, WideDots)!,
            ReceiptLogo.Render(bytes, NarrowDots)!,
            Decode(bytes)!);
    }, cancellationToken);

    /// <summary>Takes a reading as the saved state: every field and the logo show what is stored.</summary>
    public void Apply(ShopReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        saved = reading.Profile;
        branch = branches.Find(branchUid);
        LicensedEmail = reading.LicensedEmail;
        logo = saved.Logo;
        logoType = saved.LogoMediaType;
        logoFile = null;
        wide = reading.Wide;
        narrow = reading.Narrow;
        original = reading.Original;
        PutFields();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether one field differs from what is stored.</summary>
    public bool IsFieldEdited(string field) => field switch
    {
        "name" => Differs(Name, saved.TradingName),
        "legal" => Differs(LegalName, saved.LegalName),
        "phone" => Differs(Phone, saved.Phone),
        "email" => Differs(Email, saved.Email),
        "website" => Differs(Website, saved.Website),
        "address" => Differs(Address, saved.Address),
        "city" => Differs(City, saved.City),
        "province" => Differs(Province, saved.Province),
        "code" => IsBranchCodeEdited,
        "logo" => IsLogoEdited,
        _ => false,
    };

    /// <summary>Puts every field and the logo back to what is stored.</summary>
    public void Discard()
    {
        PutLogo(saved.Logo, saved.LogoMediaType, null);
        PutFields();
        Status = string.Empty;
        BranchStatus = string.Empty;
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes the profile with its edits and the logo; the licensed name stays the legal name.</summary>
    public async Task<BusinessConfigVerdict> SaveAsync(CancellationToken cancellationToken = default)
    {
        // A box the page marks wrong keeps the whole profile from being written, and the answer names that box.
        var wrong = new[]
        {
            (Name, SettingsStringKeys.ShopTradingName), (LegalName, SettingsStringKeys.ShopLegalName), (Phone, SettingsStringKeys.ShopPhone),
            (Email, SettingsStringKeys.ShopEmail), (Website, SettingsStringKeys.ShopWebsite), (Address, SettingsStringKeys.ShopAddress),
            (City, SettingsStringKeys.ShopCity), (Province, SettingsStringKeys.ShopProvince),
        }.Where(box => box.Item1.Commit().Blocks).Select(box => localiser.Text(box.Item2)).ToList();
        if (wrong.Count > 0)
        {
            Status = localiser.Text(SettingsStringKeys.ShopFieldsWrong, new Dictionary<string, string> { ["fields"] = string.Join(", ", wrong) });
            Edited?.Invoke(this, EventArgs.Empty);
            return BusinessConfigVerdict.NoChange;
        }

        var legal = licensedName() is { Length: > 0 } licensed ? licensed : LegalName.Text.Trim();
        var profile = saved with
        {
            LegalName = legal,
            TradingName = Optional(Name),
            Phone = Optional(Phone),
            Email = Optional(Email),
            Website = Optional(Website),
            Address = Address.Text.Trim(),
            City = City.Text.Trim(),
            Province = Province.Text.Trim(),
            Logo = logo,
            LogoMediaType = logoType,
        };
        var outcome = await configuration.SaveProfile.InvokeAsync(actor(), profile, cancellationToken).ConfigureAwait(true);
        var verdict = outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Verdict : BusinessConfigVerdict.NoChange;
        if (outcome.Verdict == GuardVerdict.Executed && verdict is BusinessConfigVerdict.Applied or BusinessConfigVerdict.NoChange)
        {
            saved = profile;
            Say(SettingsStringKeys.ShopSaved);
            PutFields();
            Edited?.Invoke(this, EventArgs.Empty);
            return BusinessConfigVerdict.Applied;
        }

        Say(outcome.Verdict != GuardVerdict.Executed
            ? outcome.Verdict == GuardVerdict.PermissionDenied ? SettingsStringKeys.RefusedPermission : SettingsStringKeys.RefusedOther
            : verdict switch
            {
                BusinessConfigVerdict.NameRequired => SettingsStringKeys.ShopNameRequired,
                BusinessConfigVerdict.NameFromLicence => SettingsStringKeys.ShopNameFromLicence,
                BusinessConfigVerdict.ConfirmationRequired => SettingsStringKeys.ConfirmationRequired,
                _ => SettingsStringKeys.RefusedOther,
            });
        Edited?.Invoke(this, EventArgs.Empty);
        return outcome.Verdict == GuardVerdict.Executed ? verdict : BusinessConfigVerdict.NoChange;
    }

    /// <summary>Writes this branch's code.</summary>
    public async Task<BusinessConfigVerdict> SaveBranchAsync(CancellationToken cancellationToken = default)
    {
        if (branch is null)
        {
            return BusinessConfigVerdict.UnknownBranch;
        }

        var code = BranchCode.Text.Trim();
        var outcome = await configuration.UpdateBranch.InvokeAsync(actor(),
            new EditBranch { Uid = branch.Uid, Name = branch.Name, Code = code }, cancellationToken).ConfigureAwait(true);
        var verdict = outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Verdict : BusinessConfigVerdict.NoChange;
        if (outcome.Verdict == GuardVerdict.Executed && verdict is BusinessConfigVerdict.Applied or BusinessConfigVerdict.NoChange)
        {
            branch = branch with { Code = code };
            BranchStatus = localiser.Text(SettingsStringKeys.ShopBranchSaved);
            Edited?.Invoke(this, EventArgs.Empty);
            return BusinessConfigVerdict.Applied;
        }

        BranchStatus = localiser.Text(outcome.Verdict != GuardVerdict.Executed
            ? SettingsStringKeys.RefusedPermission
            : verdict switch
            {
                BusinessConfigVerdict.CodeTaken => SettingsStringKeys.ShopBranchCodeTaken,
                BusinessConfigVerdict.NameRequired => SettingsStringKeys.ShopBranchNameRequired,
                _ => SettingsStringKeys.RefusedOther,
            });
        Edited?.Invoke(this, EventArgs.Empty);
        return outcome.Verdict == GuardVerdict.Executed ? verdict : BusinessConfigVerdict.NoChange;
    }

    /// <summary>
    /// Records a new business type on the profile, then brings its presets, vocabulary and
    /// catalogue in, judged from the type that was there. True when the type was recorded and its
    /// presets were permitted.
    /// </summary>
    public async Task<bool> ChangeBusinessTypeAsync(BusinessType type, CancellationToken cancellationToken = default)
    {
        var who = actor();
        var profile = profiles.Read() ?? saved;
        var from = BusinessTypes.Parse(profile.Sector);
        var changed = profile with { Sector = BusinessTypes.CodeOf(type) };
        var outcome = await configuration.SaveProfile.InvokeAsync(who, changed, cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed
            || outcome.Result.Verdict is not (BusinessConfigVerdict.Applied or BusinessConfigVerdict.NoChange))
        {
            Say(outcome.Verdict == GuardVerdict.PermissionDenied ? SettingsStringKeys.RefusedPermission : SettingsStringKeys.RefusedOther);
            return false;
        }

        saved = saved with { Sector = changed.Sector };
        var preset = await presets.ApplyAsync(who, from, type, cancellationToken).ConfigureAwait(true);
        if (!preset.Permitted)
        {
            Say(SettingsStringKeys.RefusedPermission);
            Edited?.Invoke(this, EventArgs.Empty);
            return false;
        }

        await vocabulary.ApplyAsync(who, type, cancellationToken).ConfigureAwait(true);
        if (catalogueApplier is not null)
        {
            await catalogueApplier.ApplyAsync(who, type, cancellationToken).ConfigureAwait(true);
        }

        Say(preset.Refusal is not null
            ? SettingsStringKeys.BusinessTypePartlyApplied
            : preset.Written > 0 ? SettingsStringKeys.BusinessTypeApplied : SettingsStringKeys.BusinessTypeNothingToChange);
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }

    // ---- helpers -----------------------------------------------------------------------------

    private InputField Field(IInputRule rule)
    {
        var field = new InputField(rule, localiser);
        field.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(InputField.Text)) Edited?.Invoke(this, EventArgs.Empty);
        };
        return field;
    }

    private void PutFields()
    {
        Name.Text = saved.TradingName ?? string.Empty;
        LegalName.Text = saved.LegalName;
        Phone.Text = saved.Phone ?? string.Empty;
        Email.Text = saved.Email ?? string.Empty;
        Website.Text = saved.Website ?? string.Empty;
        Address.Text = saved.Address;
        City.Text = saved.City;
        Province.Text = saved.Province;
        BranchCode.Text = branch?.Code ?? string.Empty;
        // What is stored was judged when it was saved, so a mark left from a refused edit goes with that edit.
        foreach (var field in new[] { Name, LegalName, Phone, Email, Website, Address, City, Province }) field.ClearMessage();
    }

    private void PutLogo(byte[]? bytes, string? mediaType, string? fileName)
    {
        logo = bytes;
        logoType = bytes is null ? null : mediaType;
        logoFile = bytes is null ? null : fileName;
        wide = bytes is null ? null : ReceiptLogo.Render(bytes, WideDots);
        narrow = bytes is null ? null : ReceiptLogo.Render(bytes, NarrowDots);
        original = bytes is null ? null : Decode(bytes);
    }

    private void Say(ResourceKey key) => Status = localiser.Text(key);

    private static bool Differs(InputField field, string? stored) =>
        !string.Equals(field.Text.Trim(), stored ?? string.Empty, StringComparison.Ordinal);

    private static string? Optional(InputField field) => field.Text.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>The picture itself, or null when it does not decode.</summary>
    private static Bitmap? Decode(byte[] bytes)
    {
        if (bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return null;
        }
    }
}
