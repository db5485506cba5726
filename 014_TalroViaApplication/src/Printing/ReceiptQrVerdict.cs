namespace TalroVia.Application.Printing;

/// <summary>What reading a receipt code back came to.</summary>
public enum ReceiptQrVerdict
{
    /// <summary>The seal verified, so the receipt is one this store printed.</summary>
    Verified = 1,

    /// <summary>The text is not one of this program's codes at all.</summary>
    Malformed = 2,

    /// <summary>The seal verified but names a different business - this code belongs to another shop.</summary>
    OtherBusiness = 3,

    /// <summary>It is one of ours, but its seal does not match - altered, or sealed with a key this database no longer holds.</summary>
    MacFailed = 4,
}
