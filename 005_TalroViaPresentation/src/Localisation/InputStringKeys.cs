/*
 * Holds the resource keys for field-validation messages, one per InputProblem value except None.
 * InputMessages.KeyFor maps each problem to one of these fields and throws
 * ArgumentOutOfRangeException for any value it has no arm for. A new problem therefore needs both
 * a field here and an arm there. All keys begin with input.problem.
 */
namespace TalroVia.Presentation.Localisation;

public static class InputStringKeys
{
    public static readonly ResourceKey Required = ResourceKey.For("input.problem.required");
    public static readonly ResourceKey NotANumber = ResourceKey.For("input.problem.not_a_number");
    public static readonly ResourceKey Negative = ResourceKey.For("input.problem.negative");
    public static readonly ResourceKey Zero = ResourceKey.For("input.problem.zero");
    /// <summary>
    /// InputMessages.Text passes an argument named limit whenever the verdict carries a limit, and
    /// one named length whenever it carries a length. The texts behind bounds and length keys like
    /// these can use those names.
    /// </summary>
    public static readonly ResourceKey BelowMinimum = ResourceKey.For("input.problem.below_minimum");
    public static readonly ResourceKey AboveMaximum = ResourceKey.For("input.problem.above_maximum");
    public static readonly ResourceKey TooLong = ResourceKey.For("input.problem.too_long");
    public static readonly ResourceKey TooShort = ResourceKey.For("input.problem.too_short");
    /// <summary>
    /// For a length verdict of 13, InputMessages.Text passes length as "13", formatted with the
    /// invariant culture.
    /// </summary>
    public static readonly ResourceKey WrongLength = ResourceKey.For("input.problem.wrong_length");
    public static readonly ResourceKey CheckDigitMismatch = ResourceKey.For("input.problem.check_digit_mismatch");
    public static readonly ResourceKey NotEncodable = ResourceKey.For("input.problem.not_encodable");
    public static readonly ResourceKey NotAPhone = ResourceKey.For("input.problem.not_a_phone");
    public static readonly ResourceKey NotAPakistaniMobile = ResourceKey.For("input.problem.not_a_pakistani_mobile");
    public static readonly ResourceKey NotACnic = ResourceKey.For("input.problem.not_a_cnic");
    public static readonly ResourceKey NotNtnShape = ResourceKey.For("input.problem.not_ntn_shape");
    public static readonly ResourceKey NotStrnShape = ResourceKey.For("input.problem.not_strn_shape");
    public static readonly ResourceKey NotAnEmail = ResourceKey.For("input.problem.not_an_email");
    /// <summary>
    /// The key string here is username_whitespace, not username_has_whitespace. Search the
    /// resources by the key string, not by the field name.
    /// </summary>
    public static readonly ResourceKey UsernameHasWhitespace = ResourceKey.For("input.problem.username_whitespace");
    public static readonly ResourceKey PinTooShort = ResourceKey.For("input.problem.pin_too_short");
    public static readonly ResourceKey PinNotNumeric = ResourceKey.For("input.problem.pin_not_numeric");
    public static readonly ResourceKey PasswordTooShort = ResourceKey.For("input.problem.password_too_short");
    public static readonly ResourceKey NotADate = ResourceKey.For("input.problem.not_a_date");
    public static readonly ResourceKey NotATime = ResourceKey.For("input.problem.not_a_time");
    public static readonly ResourceKey DateOutOfRange = ResourceKey.For("input.problem.date_out_of_range");
    public static readonly ResourceKey ImeiLength = ResourceKey.For("input.problem.imei_length");
    public static readonly ResourceKey NotAMacAddress = ResourceKey.For("input.problem.not_a_mac_address");
    public static readonly ResourceKey RepeatedCode = ResourceKey.For("input.problem.repeated_code");
    public static readonly ResourceKey MobileIncomplete = ResourceKey.For("input.problem.mobile_incomplete");
    /// <summary>
    /// The two mismatch keys are kept apart so the password and PIN messages can be worded
    /// separately.
    /// </summary>
    public static readonly ResourceKey PasswordsDoNotMatch = ResourceKey.For("input.problem.passwords_do_not_match");
    public static readonly ResourceKey PinsDoNotMatch = ResourceKey.For("input.problem.pins_do_not_match");
}
