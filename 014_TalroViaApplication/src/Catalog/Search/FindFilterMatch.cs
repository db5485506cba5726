using System;
using System.Collections.Generic;

namespace TalroVia.Application.Catalog.Search;

/// <summary>One filter pass's answer: entry uids in the order the filters return them, and how many entries matched altogether.</summary>
public sealed record FindFilterMatch(IReadOnlyList<Guid> Uids, int Total);
