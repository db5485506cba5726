namespace TalroVia.Application.Sales;

/// <summary>How far back the stored sale history reaches.</summary>
public interface ISaleHistoryWindow
{
    /// <summary>The earliest business day a stored sale falls on, or null when none is stored.</summary>
    DateOnly? EarliestBusinessDay();
}
