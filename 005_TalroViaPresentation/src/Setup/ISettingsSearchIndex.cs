/*
 * Search over settings with an optional limit that defaults to 12.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Setup;

public interface ISettingsSearchIndex
{
    int Count { get; }

    IReadOnlyList<SettingsSearchHit> Search(string text, int limit = 12);
}
