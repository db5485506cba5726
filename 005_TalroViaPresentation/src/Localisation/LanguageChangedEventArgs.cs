namespace TalroVia.Presentation.Localisation;

/// <summary>What a language change carried.</summary>
/// <remarks>
/// The *Previous* is the register's business: the confirmation's sale row changes
/// direction when the script does, which is the whole point of changing direction without changing
/// meaning.
/// </remarks>
public sealed class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(LanguageTag previous, LanguageTag current)
    {
        Previous = previous;
        Current = current;
    }

    /// <summary>The language before the switch.</summary>
    public LanguageTag Previous { get; }

    /// <summary>The language after the switch.</summary>
    public LanguageTag Current { get; }
}
