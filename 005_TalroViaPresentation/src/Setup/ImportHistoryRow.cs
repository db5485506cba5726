using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>One past import or export in the page's history: when, which kind (and its tone), what, how and by whom.</summary>
public sealed record ImportHistoryRow(string Stamp, string StatusText, StatusTone StatusTone, string Subject, string Detail, string By);
