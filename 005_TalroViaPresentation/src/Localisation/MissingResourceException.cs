namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Raised when a key is missing from every catalog and the policy says so, so a forgotten
/// string fails at the screen in testing instead of appearing as silent raw text.
/// </summary>
public sealed class MissingResourceException : Exception
{
    /// <summary>Creates an exception with the default message.</summary>
    public MissingResourceException() : base("A resource key was absent from every catalog.")
    {
    }

    /// <summary>Creates an exception with a caller-supplied message.</summary>
    public MissingResourceException(string message) : base(message)
    {
    }

    /// <summary>Creates an exception wrapping an inner exception.</summary>
    public MissingResourceException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Builds the exception for one key.</summary>
    public static MissingResourceException For(ResourceKey key) => new(
        $"Resource key '{key}' is absent from every catalog, English included. "
        + "LOC-I18N-001 requires every user-facing string to exist in the catalog; the catalog-completeness test asserts this at build time.");
}
