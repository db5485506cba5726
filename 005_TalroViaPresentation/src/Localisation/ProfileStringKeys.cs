/*
 * Holds the own-account screen's wording keys as static readonly ResourceKey fields, each built by
 * ResourceKey.For from a literal under "profile.". There is no logic or shared state.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Everything the own-account screen maps, keyed by name rather than by number.
/// </summary>
public static class ProfileStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("profile.title");
    public static readonly ResourceKey Intro = ResourceKey.For("profile.intro");
    public static readonly ResourceKey NameLabel = ResourceKey.For("profile.name");
    public static readonly ResourceKey UsernameLabel = ResourceKey.For("profile.username");
    public static readonly ResourceKey SignsInWithLabel = ResourceKey.For("profile.signs-in-with");
    /// <summary>
    /// The password keys heading, intro, new, confirm, save and changed have a matching pin set
    /// below with the same suffixes.
    /// </summary>
    public static readonly ResourceKey PasswordHeading = ResourceKey.For("profile.password.heading");
    public static readonly ResourceKey PasswordIntro = ResourceKey.For("profile.password.intro");
    public static readonly ResourceKey NewPassword = ResourceKey.For("profile.password.new");
    public static readonly ResourceKey ConfirmPassword = ResourceKey.For("profile.password.confirm");
    public static readonly ResourceKey SavePassword = ResourceKey.For("profile.password.save");
    public static readonly ResourceKey PinHeading = ResourceKey.For("profile.pin.heading");
    public static readonly ResourceKey PinIntro = ResourceKey.For("profile.pin.intro");
    public static readonly ResourceKey NewPin = ResourceKey.For("profile.pin.new");
    public static readonly ResourceKey ConfirmPin = ResourceKey.For("profile.pin.confirm");
    public static readonly ResourceKey SavePin = ResourceKey.For("profile.pin.save");
    public static readonly ResourceKey PasswordChanged = ResourceKey.For("profile.password.changed");
    public static readonly ResourceKey PinChanged = ResourceKey.For("profile.pin.changed");
    /// <summary>
    /// Mismatch and RefusedEmpty name neither password nor pin in their literals.
    /// </summary>
    public static readonly ResourceKey Mismatch = ResourceKey.For("profile.refused.mismatch");
    /// <summary>
    /// PasswordTooShort and PinWrongLength shorten their literals to "password-short" and
    /// "pin-length".
    /// </summary>
    public static readonly ResourceKey PasswordTooShort = ResourceKey.For("profile.refused.password-short");
    public static readonly ResourceKey PasswordReused = ResourceKey.For("profile.refused.password-reused");
    public static readonly ResourceKey PinWrongLength = ResourceKey.For("profile.refused.pin-length");
    public static readonly ResourceKey RefusedEmpty = ResourceKey.For("profile.refused.empty");
    /// <summary>
    /// AskOwner's literal is the only one under "profile.credentials.".
    /// </summary>
    public static readonly ResourceKey AskOwner = ResourceKey.For("profile.credentials.ask-owner");
    public static readonly ResourceKey LoadFailed = ResourceKey.For("profile.load-failed");
    public static readonly ResourceKey RefusedOther = ResourceKey.For("profile.refused.other");
    /// <summary>
    /// ChangeOnMasterPc's literal is "profile.refused.on-master-pc".
    /// </summary>
    public static readonly ResourceKey ChangeOnMasterPc = ResourceKey.For("profile.refused.on-master-pc");
    /// <summary>
    /// The three sign-in-method keys share "profile.signin-method.".
    /// </summary>
    public static readonly ResourceKey SignInMethodSaved = ResourceKey.For("profile.signin-method.saved");
    public static readonly ResourceKey PinDefaultNeedsPin = ResourceKey.For("profile.signin-method.needs-pin");
    public static readonly ResourceKey PinDefaultNeedsPassword =
        ResourceKey.For("profile.signin-method.needs-password");
}
