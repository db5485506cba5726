/*
 * Per-user interface language store keyed by user Guid; reading follows the Try pattern, returning
 * a bool with the tag in an out parameter.
 */
using System;

namespace TalroVia.Presentation.Localisation;

public interface IInterfaceLanguageStore
{
    bool TryRead(Guid user, out LanguageTag language);

    void Write(Guid user, LanguageTag language);
}
