namespace TalroVia.Core.Editions;

/// <summary>
/// The edition a build, a datastore or a licence is for, lowest first, so that
/// <see cref="ProductEditions.Higher"/> and a stored high-water mark compare by value.
/// </summary>
/// <remarks>
/// <para>
/// There are three editions. The numbers are the ones a datastore records and a licence token's
/// edition code carries (2 and 3 are the licensed editions); 0 is no edition. An edition is read by
/// its name (<see cref="ProductEditions.Parse"/>); a stored number is only ever this enum's own.
/// </para>
/// <para>
/// The other names are the same three editions under the names other surfaces give them: the
/// brand names, the licence token's names, the cloud's names and the network names.
/// </para>
/// </remarks>
public enum ProductEdition
{
    /// <summary>The free edition.</summary>
    Lite = 1,

    /// <summary>The licensed single-shop edition.</summary>
    Basic = 2,

    /// <summary>The licensed edition with everything.</summary>
    Professional = 3,

    /// <summary>Lite, by its brand name.</summary>
    TalroVia = Lite,

    /// <summary>Basic, by its brand name.</summary>
    TalroViaBasic = Basic,

    /// <summary>Professional, by its brand name.</summary>
    TalroViaProfessional = Professional,

    /// <summary>Basic, as a licence token's edition code 2 names it.</summary>
    Compact = Basic,

    /// <summary>Professional, as a licence token's edition code 3 names it.</summary>
    Business = Professional,

    /// <summary>Basic, as the cloud names it.</summary>
    Standard = Basic,

    /// <summary>Professional, as the cloud names it.</summary>
    NanoPos = Professional,

    /// <summary>Basic: one computer on the premises.</summary>
    Premises = Basic,

    /// <summary>Professional: computers on a network.</summary>
    Network = Professional,

    /// <summary>Professional: what a network terminal runs under its master's licence.</summary>
    Terminal = Professional,
}
