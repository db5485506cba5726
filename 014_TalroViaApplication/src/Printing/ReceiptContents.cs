using System.Collections.ObjectModel;

using TalroVia.Application.Settings;

namespace TalroVia.Application.Printing;

/// <summary>
/// The receipt contents as the tokens Settings stores them under.
/// </summary>
public static class ReceiptContents
{
    /// <summary>The token that stores no content of its own, and so leaves the content to the business type.</summary>
    public const string AutoToken = "auto";

    /// <summary>The token <paramref name="content"/> is stored under.</summary>
    public static string Token(ReceiptContent content) => content switch
    {
        ReceiptContent.Grocery => "grocery",
        ReceiptContent.Clothing => "clothing",
        ReceiptContent.Pharmacy => "pharmacy",
        ReceiptContent.Mobile => "mobile",
        _ => "general",
    };

    /// <summary>The content the business type <paramref name="type"/> implies, for one that stores none of its own.</summary>
    public static ReceiptContent FromBusinessType(BusinessType type) => type switch
    {
        BusinessType.Kiryana or BusinessType.Wholesale or BusinessType.Supermarket or BusinessType.Bakery or BusinessType.Cosmetics => ReceiptContent.Grocery,
        BusinessType.Apparel or BusinessType.Shoes => ReceiptContent.Clothing,
        BusinessType.Pharmacy => ReceiptContent.Pharmacy,
        BusinessType.Electronics or BusinessType.Computers or BusinessType.Appliances => ReceiptContent.Mobile,
        _ => ReceiptContent.General,
    };

    /// <summary>Which content <paramref name="token"/> stores, or <paramref name="fromBusinessType"/> for one that stores none, or one this build does not know.</summary>
    public static ReceiptContent Parse(string? token, ReceiptContent fromBusinessType) => token switch
    {
        "grocery" => ReceiptContent.Grocery,
        "clothing" => ReceiptContent.Clothing,
        "pharmacy" => ReceiptContent.Pharmacy,
        "mobile" => ReceiptContent.Mobile,
        "general" => ReceiptContent.General,
        _ => fromBusinessType,
    };

    /// <summary>Whether a receipt of <paramref name="content"/> starts its customer block with the customer's name.</summary>
    public static bool StartsWithCustomer(ReceiptContent content) => content is ReceiptContent.Clothing or ReceiptContent.Pharmacy or ReceiptContent.Mobile;

    /// <summary>Whether a receipt of <paramref name="content"/> shows the batch each line was sold from. Only Pharmacy does.</summary>
    public static bool StartsWithBatch(ReceiptContent content) => content == ReceiptContent.Pharmacy;

    /// <summary>The tokens in the order Settings lists the contents, the leave-to-the-business-type token first.</summary>
    public static IReadOnlyList<string> Tokens { get; } = new ReadOnlyCollection<string>(
    [
        AutoToken,
        "grocery",
        "clothing",
        "pharmacy",
        "mobile",
        "general",
    ]);

    /// <summary>Every content, in the order Settings lists them.</summary>
    public static IReadOnlyList<ReceiptContent> All { get; } = new ReadOnlyCollection<ReceiptContent>(
    [
        ReceiptContent.Grocery,
        ReceiptContent.Clothing,
        ReceiptContent.Pharmacy,
        ReceiptContent.Mobile,
        ReceiptContent.General,
    ]);
}
