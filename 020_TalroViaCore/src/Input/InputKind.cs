namespace TalroVia.Core.Input;

/// <summary>
/// What a field holds, and so which <see cref="IInputRule"/> judges it.
/// </summary>
/// <remarks>
/// <para>
/// The order is read by the rule table: the kinds before <see cref="Barcode"/>, and the block from
/// <see cref="PaymentReference"/> up to <see cref="PlaceName"/>, are built by factories that take the
/// shop's profile, unit or policy; every other kind has one rule that takes no parameter.
/// </para>
/// <para>
/// The names after the table are the same kinds under the names particular screens give them; each
/// shares its kind's value and so its rule.
/// </para>
/// </remarks>
public enum InputKind
{
    /// <summary>No kind: the field carries no rule of its own.</summary>
    None = 0,

    /// <summary>An amount of money in the shop's currency.</summary>
    Money,

    /// <summary>A quantity, in the unit it is read in.</summary>
    Quantity,

    /// <summary>A percentage.</summary>
    Percent,

    /// <summary>A whole count.</summary>
    WholeNumber,

    /// <summary>A local date.</summary>
    Date,

    /// <summary>A credential PIN.</summary>
    Pin,

    /// <summary>A login password.</summary>
    Password,

    /// <summary>A product barcode.</summary>
    Barcode,

    /// <summary>A code: a SKU, a product code, a reference.</summary>
    Code,

    /// <summary>A device serial number.</summary>
    Serial,

    /// <summary>A device IMEI.</summary>
    Imei,

    /// <summary>A device MAC address.</summary>
    MacAddress,

    /// <summary>A person's name.</summary>
    PersonName,

    /// <summary>A business's name.</summary>
    BusinessName,

    /// <summary>A product's name.</summary>
    ProductName,

    /// <summary>A telephone activation code.</summary>
    ActivationCode,

    /// <summary>A LAN pairing code.</summary>
    PairingCode,

    /// <summary>A sign-in username.</summary>
    Username,

    /// <summary>A telephone number.</summary>
    Phone,

    /// <summary>A national identity number, in the shop's preset.</summary>
    ShopIdentity,

    /// <summary>A national tax number (NTN).</summary>
    Ntn,

    /// <summary>A sales tax registration number (STRN).</summary>
    Strn,

    /// <summary>An email address.</summary>
    Email,

    /// <summary>A postal address, over several lines.</summary>
    Address,

    /// <summary>One line of free text.</summary>
    FreeText,

    /// <summary>Notes, over several lines.</summary>
    Notes,

    /// <summary>A search query.</summary>
    Search,

    /// <summary>An invoice or receipt number looked up.</summary>
    InvoiceNumber,

    /// <summary>A payment reference, by its column code.</summary>
    PaymentReference,

    /// <summary>A national identity number, in a given preset.</summary>
    Cnic,

    /// <summary>The name the operating system knows a computer by.</summary>
    OperatingSystemName,

    /// <summary>A place: a city, a town, a district.</summary>
    PlaceName,

    /// <summary>Money, as an amount.</summary>
    Amount = Money,

    /// <summary>Money, in a currency.</summary>
    Currency = Money,

    /// <summary>Money, as a monetary amount.</summary>
    MonetaryAmount = Money,

    /// <summary>A decimal number, read as a quantity.</summary>
    Decimal = Quantity,

    /// <summary>A decimal amount, read as a quantity.</summary>
    DecimalAmount = Quantity,

    /// <summary>A number, read as a quantity.</summary>
    Numeric = Quantity,

    /// <summary>A percentage.</summary>
    Percentage = Percent,

    /// <summary>A whole count.</summary>
    Integer = WholeNumber,

    /// <summary>A count limit that is on or capped: a whole count.</summary>
    Toggle = WholeNumber,

    /// <summary>A barcode typed in capital Latin letters and digits.</summary>
    UpperLatin = Barcode,

    /// <summary>A voucher's code.</summary>
    VoucherCode = Code,

    /// <summary>A reference a goods receipt line carries, such as its lot.</summary>
    ReceiptReference = Code,

    /// <summary>A device's code: its serial, IMEI or MAC address.</summary>
    DeviceCode = Serial,

    /// <summary>A device serial number.</summary>
    SerialNumber = Serial,

    /// <summary>A customer's name.</summary>
    CustomerName = PersonName,

    /// <summary>A business owner's name.</summary>
    OwnerName = PersonName,

    /// <summary>A catalogue name: a variant, an attribute, a unit.</summary>
    Name = ProductName,

    /// <summary>The name of an item sold without a product.</summary>
    OtherItemName = ProductName,

    /// <summary>A national identity number.</summary>
    NationalId = ShopIdentity,

    /// <summary>A customer's national identity number.</summary>
    CustomerNationalId = ShopIdentity,

    /// <summary>A supplier's national tax number.</summary>
    StateTaxNumber = Ntn,

    /// <summary>A sales tax registration number.</summary>
    TaxNumber = Strn,

    /// <summary>A number written in digits, such as a sales tax registration number.</summary>
    Digits = Strn,

    /// <summary>One line of text.</summary>
    Text = FreeText,

    /// <summary>One line of text, bounded.</summary>
    BoundedText = FreeText,

    /// <summary>The reason a credit is given.</summary>
    CreditReason = FreeText,

    /// <summary>The reason an expired batch is sold.</summary>
    ExpiryOverrideReason = FreeText,

    /// <summary>A device row's note, such as its warranty start.</summary>
    WarrantyStartDate = FreeText,

    /// <summary>A note on a piece of work.</summary>
    WorkNote = Notes,

    /// <summary>Plain text that filters a list.</summary>
    Plain = Search,

    /// <summary>A receipt's number.</summary>
    ReceiptNumber = InvoiceNumber,

    /// <summary>A city.</summary>
    City = PlaceName,
}
