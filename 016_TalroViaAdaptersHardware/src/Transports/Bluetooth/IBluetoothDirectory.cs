namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// The paired Bluetooth devices, as one survey.
/// </summary>
public interface IBluetoothDirectory
{
    /// <summary>
    /// Each call returns a new survey.
    /// </summary>
    BluetoothSurvey Survey();
}
