namespace TalroVia.Application.Sales;

/// <summary>
/// The order entry tries things in. A scan answers at the earliest stage; a keyed confirm has
/// already been through the earlier ones at keystroke speed and resumes at
/// <see cref="IncrementalSearch"/>.
/// </summary>
public enum EntryStage
{
    /// <summary>
    /// Stages are tried in rising order; a scan stops at the first that answers, and a keyed
    /// confirm skips ahead to IncrementalSearch.
    /// </summary>
    ExactBarcode = 1,
    EmbeddedTemplate = 2,
    ExactSku = 3,
    IncrementalSearch = 4,
    DeviceByCode = 5,
    GtinForm = 6,
}
