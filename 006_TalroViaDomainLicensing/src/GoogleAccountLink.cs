namespace TalroVia.Domain.Licensing;

/// <summary>
/// Proof that a Google account is bound to a business. <see cref="DisplayName"/> is for the console's identity
/// display only — the customer-facing portal keys on email and never shows it (Client vs Console Boundary).
/// </summary>
public sealed record GoogleAccountLink
{
    public GoogleAccountLink(string subject, string email, DateTimeOffset emailVerifiedAt, string displayName)
    {
        // Subject and email must carry text, but an empty display name is accepted; only null is
        // refused.
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentNullException.ThrowIfNull(displayName);
        Subject = subject;
        Email = email;
        EmailVerifiedAt = emailVerifiedAt;
        DisplayName = displayName;
    }

    public string Subject { get; }

    public string Email { get; }

    public DateTimeOffset EmailVerifiedAt { get; }

    public string DisplayName { get; }
}
