/*
 * Links the four shipped money-account keys to numeric codes in both directions. It derives a
 * stable GUID for each branch and key, and picks an account by the key of its code.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Domain.Finance;

public static class MoneyAccountKeys
{
    public const string Cash = "cash";
    public const string Card = "card";
    public const string Bank = "bank";
    public const string Wallet = "wallet";

    public static IReadOnlyList<string> All { get; } = [Cash, Card, Bank, Wallet];

    /// <summary>
    /// Unknown keys give 0, just as KeyOf gives an empty string for unknown codes; for example
    /// "card" gives 1120 and 1120 gives "card".
    /// </summary>
    public static int CodeOf(string key) => key switch
    {
        Cash => 1000,
        Card => 1120,
        Bank => 1100,
        Wallet => 1150,
        _ => 0,
    };

    public static string KeyOf(int code) => code switch
    {
        1000 => Cash,
        1120 => Card,
        1100 => Bank,
        1150 => Wallet,
        _ => string.Empty,
    };

    public static Guid ShippedUid(Guid branchUid, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var name = Encoding.UTF8.GetBytes($"talrovia.shipped-account/{branchUid:N}/{key}");
        Span<byte> hash = SHA256.HashData(name).AsSpan(0, 16);
        // These two lines set the version nibble to 8 and the RFC 4122 variant bits, so equal
        // inputs always yield the same well-formed GUID.
        hash[6] = (byte)(hash[6] & 0x0F | 0x80);
        hash[8] = (byte)(hash[8] & 0x3F | 0x80);
        return new Guid(hash, bigEndian: true);
    }

    public static FinancialAccount? DefaultOf(int code, IEnumerable<FinancialAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        var key = KeyOf(code);
        // A code without a key returns null without reading the accounts; otherwise the first
        // ordinal SystemKey match wins.
        return key.Length == 0 ? null
            : accounts.FirstOrDefault(account => string.Equals(account.SystemKey, key, StringComparison.Ordinal));
    }
}
