using TalroVia.Application.Sync;

namespace TalroVia.Application.Catalog;

/// <summary>The numbering sequences that in-store barcodes are issued from, one per prefix.</summary>
public interface IBarcodeSequenceStore
{
    /// <summary>Takes the next number of the prefix's sequence, or says why none can be taken.</summary>
    SequenceIssue AllocateNext(string prefix);
}
