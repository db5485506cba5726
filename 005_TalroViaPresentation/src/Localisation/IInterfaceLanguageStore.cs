using System;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Where a session's interface language is recorded, durably, per person.
/// </summary>
public interface IInterfaceLanguageStore
{
    /// <summary>
    /// Whether this person has a recorded choice, and what it is.
    /// </summary>
    bool TryRead(Guid user, out LanguageTag language);

    /// <summary>
    /// Records a choice for one person, keyed by their Guid, so one person's choice never affects
    /// another's.
    /// </summary>
    void Write(Guid user, LanguageTag language);
}
