/*
 * Reads and writes the single business profile row, id 0, which holds the names, contact details,
 * sector, description and logo. Write upserts every column, so each call replaces the whole
 * profile, and optional fields passed as null are cleared. Write takes a SecurityRowStamp, runs
 * through the DatastoreWriter, waits for it, and only then raises Written. Read returns null when
 * no row exists. Required text fields come back as empty strings, while optional ones keep null
 * apart from empty.
 */
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The business profile: the single <c>business_profile</c> row (<c>id = 0</c>) the receipt,
/// the invoice and the customer display print from. A datastore that has none reads as null
/// (no profile yet).
/// </summary>
public sealed class SqliteBusinessProfileStore : IBusinessProfileStore
{
    /// <summary>
    /// Thirteen columns whose order sets both the read indices 0 to 12 and the write placeholders
    /// ?1 to ?13; the logo blob is index 11 when read and placeholder ?12 when written.
    /// </summary>
    private const string Columns =
        "legal_name, trading_name, address, city, province, country, phone, email, website, sector, description, "
        + "logo, logo_media_type";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    /// <summary>The profile store writing through <paramref name="writer"/>.</summary>
    public SqliteBusinessProfileStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        // One stamp per store supplies the device and time columns for each write.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>Raised after a profile write has committed.</summary>
    public event EventHandler? Written;

    /// <inheritdoc />
    public BusinessProfile? Read() =>
        writer.Read(connection => CatalogRead.One(
            connection,
            "SELECT " + Columns + " FROM business_profile WHERE id = 0;",
            bind: null,
            statement => new BusinessProfile
            {
                LegalName = Text(statement, 0),
                TradingName = NullableText(statement, 1),
                Address = Text(statement, 2),
                City = Text(statement, 3),
                Province = Text(statement, 4),
                Country = Text(statement, 5),
                Phone = NullableText(statement, 6),
                Email = NullableText(statement, 7),
                Website = NullableText(statement, 8),
                Sector = NullableText(statement, 9),
                Description = NullableText(statement, 10),
                Logo = raw.sqlite3_column_type(statement, 11) == raw.SQLITE_NULL
                    ? null
                    : raw.sqlite3_column_blob(statement, 11).ToArray(),
                LogoMediaType = NullableText(statement, 12),
            }));

    /// <inheritdoc />
    public void Write(BusinessProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Taken before the write is queued, so the stamp records when Write was called.
        var timestamps = stamp.Take();
        writer.Submit(connection => SecurityRowStamp.Execute(
                connection,
                "INSERT INTO business_profile (id, " + Columns + ", device_ordinal, occurred_at_utc, sys_clock_utc, "
                + "boot_session_id, mono_ticks, time_confidence) VALUES "
                + "(0, ?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19) "
                + "ON CONFLICT (id) DO UPDATE SET legal_name = excluded.legal_name, trading_name = excluded.trading_name, "
                + "address = excluded.address, city = excluded.city, province = excluded.province, "
                + "country = excluded.country, phone = excluded.phone, email = excluded.email, "
                + "website = excluded.website, sector = excluded.sector, description = excluded.description, "
                + "logo = excluded.logo, logo_media_type = excluded.logo_media_type, "
                + "device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, "
                + "sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id, "
                + "mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;",
                statement =>
                {
                    // Required fields are bound as empty strings when null, while optional ones go
                    // through BindNullableText and stay SQL NULL.
                    raw.sqlite3_bind_text(statement, 1, profile.LegalName ?? string.Empty);
                    BindNullableText(statement, 2, profile.TradingName);
                    raw.sqlite3_bind_text(statement, 3, profile.Address ?? string.Empty);
                    raw.sqlite3_bind_text(statement, 4, profile.City ?? string.Empty);
                    raw.sqlite3_bind_text(statement, 5, profile.Province ?? string.Empty);
                    raw.sqlite3_bind_text(statement, 6, profile.Country ?? string.Empty);
                    BindNullableText(statement, 7, profile.Phone);
                    BindNullableText(statement, 8, profile.Email);
                    BindNullableText(statement, 9, profile.Website);
                    BindNullableText(statement, 10, profile.Sector);
                    BindNullableText(statement, 11, profile.Description);
                    // A null logo is stored as SQL NULL, which Read turns back into a null Logo.
                    if (profile.Logo is { } logo)
                    {
                        raw.sqlite3_bind_blob(statement, 12, logo);
                    }
                    else
                    {
                        raw.sqlite3_bind_null(statement, 12);
                    }

                    BindNullableText(statement, 13, profile.LogoMediaType);
                    // Fills ?14 to ?19, the same six stamp columns the ON CONFLICT clause copies
                    // from excluded.
                    stamp.BindDeviceAndTime(statement, 14, timestamps);
                }))
            .GetAwaiter()
            .GetResult();
        // Raised only after GetResult returns, so handlers run after the queued write has
        // finished; if the write throws, the event is not raised.
        Written?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A text column, with SQL NULL read as the empty string.</summary>
    internal static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// Unlike Text, this keeps SQL NULL as null, so an optional field saved as "" reads back as ""
    /// while one saved as null reads back as null.
    /// </summary>
    private static string? NullableText(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Pairs with NullableText: null is written as SQL NULL rather than an empty string, so it
    /// reads back as null.
    /// </summary>
    private static void BindNullableText(sqlite3_stmt statement, int index, string? value)
    {
        if (value is null)
        {
            raw.sqlite3_bind_null(statement, index);
            return;
        }

        raw.sqlite3_bind_text(statement, index, value);
    }
}
