namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The legal cloud-bound starting states. The store does not choose one:
/// legal SQL writes already did. Only a legal store remembers it.
/// </summary>
public enum DatastoreSealSource
{
    /// <summary>
    /// Explicit values, since the source is stored along with the seal.
    /// </summary>
    BusinessCreated = 1,
    DeviceAdded = 2,
    TelephoneSetup = 3,
    MasterPc = 4,
}
