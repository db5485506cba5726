/*
 * Lists the standard expense categories as pairs of code and display name. It turns a listed code
 * into a fixed GUID by hashing a prefixed name with SHA-256 and shaping the first 16 bytes into a
 * version 8 GUID.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Domain.Finance;

public static class ShippedExpenseCategories
{
    public static IReadOnlyList<(string code, string display)> All { get; } =
    [
        // The expense list offers these standard expense types.
        ("rent", "Rent"),
        ("electricity", "Electricity"),
        ("gas", "Gas"),
        ("water", "Water"),
        ("internet", "Internet"),
        ("phone", "Phone"),
        ("salaries", "Salaries & wages"),
        ("transport", "Transport & fuel"),
        ("freight", "Freight"),
        ("maintenance", "Maintenance & repairs"),
        ("cleaning", "Cleaning"),
        ("packaging", "Packaging"),
        ("marketing", "Marketing & advertising"),
        ("stationery", "Printing & stationery"),
        ("bank_charges", "Bank charges"),
        ("government_fees", "Government fees & taxes"),
        ("security", "Security"),
        ("staff_welfare", "Staff welfare"),
        ("petty_cash", "Petty cash"),
        ("shop_supplies", "Shop supplies"),
        ("depreciation", "Depreciation"),
        ("stock_write_off", "Stock write-off"),
        ("bad_debts", "Bad debts"),
        ("miscellaneous", "Miscellaneous"),
    ];

    public static Guid UidOf(string code)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        // Matching is ordinal and case-sensitive, so "Rent" throws while "rent" passes, and a code
        // not in the list never gets a GUID.
        if (!All.Any(shipped => string.Equals(shipped.code, code, StringComparison.Ordinal)))
            throw new ArgumentException($"'{code}' is not a shipped expense category code.", nameof(code));

        // This prefix differs from the one used for account keys and contains no branch, so a
        // category's GUID is the same in every branch.
        var name = Encoding.UTF8.GetBytes("talrovia.shipped-expense-category/" + code);
        Span<byte> hash = SHA256.HashData(name).AsSpan(0, 16);
        // These two lines apply the same version and variant bits as MoneyAccountKeys.ShippedUid.
        // The big-endian flag keeps byte 6 as the version byte in the GUID's text form.
        hash[6] = (byte)(hash[6] & 0x0F | 0x80);
        hash[8] = (byte)(hash[8] & 0x3F | 0x80);
        return new Guid(hash, bigEndian: true);
    }
}
