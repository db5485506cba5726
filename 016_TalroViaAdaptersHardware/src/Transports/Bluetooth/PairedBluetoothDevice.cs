using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>One device the machine is bonded with, as printer discovery lists it.</summary>
/// <param name="Address">The device's address and name, as a configured Bluetooth printer is addressed.</param>
/// <param name="ClassOfDevice">The class of device it declares, which says whether it may be a printer.</param>
public readonly record struct PairedBluetoothDevice(BluetoothPrinterAddress Address, uint ClassOfDevice);
