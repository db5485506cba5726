namespace TalroVia.Application.Sales;

/// <summary>Answers a sale's slip (for correction).</summary>
public interface ISaleCorrectionSource
{
    /// <param name="saleUid">The sale whose slip this is.</param>
    /// <returns>The stored slip, or null when no sale carries that identity.</returns>
    StoredSale? Read(Guid saleUid);
}
