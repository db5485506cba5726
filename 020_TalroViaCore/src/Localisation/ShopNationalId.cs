namespace TalroVia.Core.Localisation;

/// <summary>
/// The scoped, overridable national-ID carrier; the counterpart of
/// <see cref="ShopCurrency"/> and <see cref="ShopTax"/>.
///
/// <para>
/// No explicit-culture read exists on purpose. The culture never starts the
/// chain — the national identity document follows the shop's country, not
/// the language on the screen, so there is no overload that takes one.
/// </para>
/// </summary>
public static class ShopNationalId
{
    /// <summary>
    /// The AsyncLocal value flows with async calls, so a scope covers awaited work started inside
    /// it and does not reach other callers.
    /// </summary>
    private static readonly AsyncLocal<NationalIdPreset?> Scoped = new();
    /// <summary>
    /// Until Use is called, the shared document is the Pakistani CNIC.
    /// </summary>
    private static NationalIdPreset shared = NationalIdPreset.Pakistan;

    /// <summary>The scope's document if one is open, otherwise the shared one.</summary>
    public static NationalIdPreset Current
        => Scoped.Value
            ?? System.Threading.Volatile.Read(ref shared);

    /// <summary>
    /// Replaces the document for the whole process; no country means the
    /// Pakistani CNIC.
    /// </summary>
    public static void Use(CountryPreset? country)
        => System.Threading.Volatile.Write(ref shared, country is null ? NationalIdPreset.Pakistan : country.NationalIdOrGeneric);

    /// <summary>
    /// Makes the document current for a scope. Dispose restores the
    /// document the scope found.
    /// </summary>
    public static IDisposable Scope(NationalIdPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // The previous scoped value is kept so that nested scopes unwind in order; disposing them
        // out of order restores the wrong document.
        NationalIdPreset? previous = Scoped.Value;
        Scoped.Value = preset;
        return new Restore(previous);
    }

    private sealed class Restore(NationalIdPreset? previous) : IDisposable
    {
        public void Dispose() => Scoped.Value = previous;
    }
}
