using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>Where printed price lists are written, and how one is put in front of the cashier.</summary>
[EditionFeature(Feature.PrintPriceLists)]
public interface IPriceListFiles
{
    /// <summary>Asks where to save the price list and writes it there; null when the cashier backed out.</summary>
    /// <param name="suggestedName">The file name offered, without its extension.</param>
    /// <param name="fileTypeName">The name of the file type the dialog offers.</param>
    /// <param name="bytes">The price list document.</param>
    /// <param name="cancellationToken">Stops the write.</param>
    Task<SavedPriceListFile?> SaveAsync(string suggestedName, string fileTypeName, byte[] bytes, CancellationToken cancellationToken);

    /// <summary>Opens the saved file in the system's viewer; false when it could not be opened.</summary>
    Task<bool> OpenAsync(SavedPriceListFile file);
}
