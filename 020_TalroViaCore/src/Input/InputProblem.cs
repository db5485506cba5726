namespace TalroVia.Core.Input;

/// <summary>
/// What an <see cref="IInputRule"/> found wrong with held text; each problem has one message.
/// </summary>
/// <remarks>
/// The names after the list are the same problems under the names particular rules give them; each
/// shares its problem's value and so its message.
/// </remarks>
/// <seealso cref="InputVerdict"/>
public enum InputProblem
{
    /// <summary>Nothing is wrong.</summary>
    None = 0,

    /// <summary>The field must hold something and is empty.</summary>
    Required,

    /// <summary>The text is not a number.</summary>
    NotANumber,

    /// <summary>The number is below zero and the field takes none.</summary>
    Negative,

    /// <summary>The number is zero and the field takes none.</summary>
    Zero,

    /// <summary>The number is below the field's least (the verdict's limit).</summary>
    BelowMinimum,

    /// <summary>The number is above the field's most (the verdict's limit).</summary>
    AboveMaximum,

    /// <summary>The text is longer than the field holds (the verdict's length).</summary>
    TooLong,

    /// <summary>The text is shorter than the field needs (the verdict's limit).</summary>
    TooShort,

    /// <summary>The text is not the one length the field takes (the verdict's length).</summary>
    WrongLength,

    /// <summary>The code's check digit does not agree with its other digits.</summary>
    CheckDigitMismatch,

    /// <summary>The text holds a character the code cannot carry.</summary>
    NotEncodable,

    /// <summary>The text is not a telephone number.</summary>
    NotAPhone,

    /// <summary>The text is not a Pakistani mobile number.</summary>
    NotAPakistaniMobile,

    /// <summary>The text is not a national identity number.</summary>
    NotACnic,

    /// <summary>The text is not shaped as a national tax number.</summary>
    NotNtnShape,

    /// <summary>The text is not shaped as a sales tax registration number.</summary>
    NotStrnShape,

    /// <summary>The text is not an email address.</summary>
    NotAnEmail,

    /// <summary>The username holds whitespace.</summary>
    UsernameHasWhitespace,

    /// <summary>The PIN is shorter than the policy's least (the verdict's limit).</summary>
    PinTooShort,

    /// <summary>The PIN holds something other than digits.</summary>
    PinNotNumeric,

    /// <summary>The password is shorter than the policy's least (the verdict's limit).</summary>
    PasswordTooShort,

    /// <summary>The text is not a date.</summary>
    NotADate,

    /// <summary>The text is not a time.</summary>
    NotATime,

    /// <summary>The date is outside the range the field takes.</summary>
    DateOutOfRange,

    /// <summary>The IMEI is not the length an IMEI is.</summary>
    ImeiLength,

    /// <summary>The text is not a MAC address.</summary>
    NotAMacAddress,

    /// <summary>The code is already in the list.</summary>
    RepeatedCode,

    /// <summary>The mobile number is not complete.</summary>
    MobileIncomplete,

    /// <summary>The two passwords differ.</summary>
    PasswordsDoNotMatch,

    /// <summary>The two PINs differ.</summary>
    PinsDoNotMatch,

    /// <summary>The field is empty.</summary>
    Empty = Required,

    /// <summary>The text is not a number.</summary>
    NotNumeric = NotANumber,

    /// <summary>The text is not read as a number.</summary>
    NotRecognised = NotANumber,

    /// <summary>The number is zero or below and the field takes only more than zero.</summary>
    NotPositive = Zero,

    /// <summary>The text has fewer digits than the field needs.</summary>
    NotEnoughDigits = WrongLength,

    /// <summary>The text is shorter than at least the limit.</summary>
    TooAtLeast = TooShort,

    /// <summary>The barcode's checksum does not agree.</summary>
    ChecksumMismatch = CheckDigitMismatch,

    /// <summary>The serial holds a character a serial cannot carry.</summary>
    InvalidSerial = NotEncodable,

    /// <summary>The number does not fit the mobile pattern.</summary>
    MobilePattern = NotAPakistaniMobile,

    /// <summary>The national tax number is not in its format.</summary>
    Format = NotNtnShape,

    /// <summary>The national tax number is not in its format.</summary>
    Ntn = NotNtnShape,

    /// <summary>The sales tax registration number has the wrong count of digits.</summary>
    TaxNumberDigitCount = NotStrnShape,

    /// <summary>The username holds whitespace.</summary>
    UsernameWhitespace = UsernameHasWhitespace,

    /// <summary>The IMEI is not an IMEI: not digits, or not its length.</summary>
    InvalidImei = ImeiLength,

    /// <summary>The code is already in the list.</summary>
    DuplicateValue = RepeatedCode,

    /// <summary>The two passwords differ.</summary>
    PasswordMismatch = PasswordsDoNotMatch,

    /// <summary>The two PINs differ.</summary>
    Mismatch = PinsDoNotMatch,
}
