namespace TalroVia.Application.Security;

/// <summary>
/// One row's account link as the catalog has it.
/// </summary>
/// <param name="Subject">The person's provider <c>sub</c>.</param>
/// <param name="Email">The provider's email claim.</param>
/// <param name="EmailVerifiedAtEffectiveUtc">When the verified flag first went true for this link.</param>
/// <param name="DisplayName">The person's display name.</param>
public sealed record StoredAccountLink
{
    /// <inheritdoc cref="StoredAccountLink" />
    public StoredAccountLink()
    {
        // Only the display name gets a default here; the three required members must be set by
        // every initialiser, so a link can never exist without a subject, email and effective
        // verification time.
        DisplayName = string.Empty;
    }

    /// <summary>
    /// The person's provider <c>sub</c> – the stable account identifier, never the email.
    /// </summary>
    public required string Subject { get; init; }

    /// <summary>The provider's email claim.</summary>
    public required string Email { get; init; }

    /// <summary>When the verified flag first went true for this link; the value eligibility reads.</summary>
    public required DateTimeOffset EmailVerifiedAtEffectiveUtc { get; init; }

    /// <summary>The person's display name.</summary>
    public string DisplayName { get; init; }
}
