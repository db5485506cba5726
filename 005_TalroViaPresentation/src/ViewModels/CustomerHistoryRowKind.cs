namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Document is 1 and Line is 2, so the default 0 is neither.
/// </summary>
public enum CustomerHistoryRowKind
{
    Document = 1,

    Line
}
