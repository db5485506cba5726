namespace TalroVia.Application.Sales;

/// <summary>
/// The stored return being revised, read at the moment the screen asks.
/// </summary>
public interface IReturnCorrectionSource
{
    /// <summary>
    /// Read when the screen asks rather than kept, so a revision starts from the return as it is
    /// now stored.
    /// </summary>
    StoredReturnFacts Read(Guid returnUid);
}
