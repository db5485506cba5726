using System.Text.Json;

namespace TalroVia.Application.Parties;

/// <summary>
/// The customer a trade-in bought a device from, as the trade-in carries it to other branches in
/// <c>trade_in_seller.seller_json</c>, so a receiver can make the customer, the supplier and their link
/// from it when they are absent there.
/// </summary>
public sealed record SellerSnapshot(
    Guid CustomerUid,
    string Code,
    string Cnic,
    string Name,
    string NameUrdu,
    string Email,
    string Ntn,
    IReadOnlyList<SellerSnapshotPhone> Phones)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>The typed form of the primary phone, else of the first phone, else empty.</summary>
    public string PrimaryPhoneTyped =>
        Phones.Where(phone => phone.IsPrimary).Concat(Phones).Select(phone => phone.Typed).FirstOrDefault() ?? string.Empty;

    /// <summary>Reads a snapshot, or null when the text is not one (no customer, or not the snapshot's JSON).</summary>
    public static SellerSnapshot? TryRead(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            SellerSnapshot? read = JsonSerializer.Deserialize<SellerSnapshot>(json, Json);
            if (read is null || read.CustomerUid == Guid.Empty) return null;
            // Absent texts read as empty, so every field a receiver binds is non-null.
            return read with
            {
                Code = read.Code ?? string.Empty,
                Cnic = read.Cnic ?? string.Empty,
                Name = read.Name ?? string.Empty,
                NameUrdu = read.NameUrdu ?? string.Empty,
                Email = read.Email ?? string.Empty,
                Ntn = read.Ntn ?? string.Empty,
                Phones = read.Phones ?? [],
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
