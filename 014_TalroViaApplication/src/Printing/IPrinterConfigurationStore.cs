namespace TalroVia.Application.Printing;

/// <summary>
/// Storage for printer configuration.
/// <para>
/// This is a per-device configuration surface, not shop data: each device stores the configurations belonging to itself, so
/// there is no owning location and no audited write. It is the same kind of surface as the connection settings a device keeps
/// about the host, which is the convention this store follows.
/// </para>
/// </summary>
public interface IPrinterConfigurationStore
{
    /// <summary>Every configuration, current revision only, ordered active-first and then by name.</summary>
    IReadOnlyList<PrinterConfiguration> ForDevice(int deviceOrdinal);

    /// <summary>
    /// Inserts the configuration, or replaces its content where the uid already exists.
    /// <para>
    /// The storage layer is satisfied that the caller set the device ordinal and uid/revision correctly; no errors are caught
    /// here, and validation is done where validation is done. Replacing in place is the synchronisation convention: the stable
    /// uid is the record's identity, and a configuration first created on another device arrives here with a different ordinal.
    /// </para>
    /// <para>
    /// Writing the configuration with <see cref="PrinterConfiguration.IsDefault"/> set demotes the configuration that held the
    /// default, in the same operation - two defaults is never an observable state.
    /// </para>
    /// <para>
    /// No-op reconciliation rule: if another database already holds the same name, it remains the exact name holder and this
    /// configuration must catch up or be corrected through the same timestamp rule as every other synchronised record.
    /// </para>
    /// </summary>
    void Save(PrinterConfiguration configuration);
}
