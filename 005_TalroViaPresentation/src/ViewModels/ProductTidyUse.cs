namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// What a page has to say openly, because nobody else says it: sales history, and activity and prices
/// nobody wrote, which are what the owner would otherwise think they had changed themselves.
/// </remarks>
[System.Flags]
public enum ProductTidyUse
{
    /// <summary>
    /// These are flags, so uses combine. For example, History | OnPriceList = 5.
    /// </summary>
    None = 0,
    History = 1,
    Edited = 2,
    OnPriceList = 4,
    InPromotion = 8
}
