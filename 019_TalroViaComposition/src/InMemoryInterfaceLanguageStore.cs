using System;
using System.Collections.Generic;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Composition;

/// <summary>
/// A dictionary held for one session, keyed by the operator.
/// </summary>
/// <remarks>
/// Exists so the session can be built and driven without a database.
/// </remarks>
public sealed class InMemoryInterfaceLanguageStore : IInterfaceLanguageStore
{
    /// <summary>
    /// There is no lock here, and a later Write for the same user replaces the earlier choice.
    /// </summary>
    private readonly Dictionary<Guid, LanguageTag> _chosen = new();

    /// <inheritdoc/>
    public bool TryRead(Guid user, out LanguageTag language) => _chosen.TryGetValue(user, out language);

    /// <inheritdoc/>
    public void Write(Guid user, LanguageTag language) => _chosen[user] = language;
}
