/*
 * Lists the USB printers Windows has present now by walking the SetupAPI device interfaces of the
 * USB print class, and opens one of them as a file for raw reads and writes. For each interface it
 * reads the device path and keeps only paths from which a vendor and product ID can be read. To
 * those it adds the name, location, serial taken from the path, and the port that usbprint
 * recorded in the registry. The device info set is built once per call and destroyed in a finally.
 * Enumeration failures are reported once and read as an empty list, and off Windows the list is
 * always empty.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TalroVia.Application.Printing;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Hardware.Transports.Usb;

/// <summary>
/// The printing-class USB devices Windows has attached, read through SetupAPI's USB printer
/// interface class, and the raw byte channel to one of them. Off Windows there are none.
/// </summary>
public sealed class WindowsUsbPrinterEnumerator : IUsbPrinterEnumerator
{
    // GUID_DEVINTERFACE_USBPRINT: the interface usbprint.sys exposes for each attached printer.
    private static readonly Guid UsbPrintInterface = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");

    /// <summary>
    /// These are SetupAPI and registry flag values. DIGCF_PRESENT limits the set to devices
    /// attached now, DIGCF_DEVICEINTERFACE makes the GUID an interface class, the SPDRP values pick
    /// registry properties, and KeyRead is the KEY_READ access mask.
    /// </summary>
    private const int DigcfPresent = 0x02;
    private const int DigcfDeviceInterface = 0x10;
    private const int SpdrpDeviceDescription = 0x00;
    private const int SpdrpFriendlyName = 0x0C;
    private const int SpdrpLocationInformation = 0x0D;
    private const int KeyRead = 0x20019;

    /// <inheritdoc />
    public IReadOnlyList<AttachedUsbPrinter> Attached()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            return Enumerate();
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // A failed read of the device tree reads as nothing attached rather than reaching the caller.
            Faults.ReportOnce(fault, "WindowsUsbPrinterEnumerator.Attached");
            return [];
        }
    }

    /// <summary>Opens the device for raw bytes in both directions; the caller disposes the channel.</summary>
    /// <exception cref="IOException">The device is gone, held by another program, or refused.</exception>
    public static IPrinterChannel Open(AttachedUsbPrinter device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // An empty path, the record's default, fails as an IOException carrying the file-not-found
        // code as its HResult, before File.OpenHandle is reached.
        if (device.DevicePath.Length == 0)
        {
            throw new IOException("The printer has no device path to open.", Win32Errors.FileNotFound);
        }

        // Shared read and write access lets the open succeed beside other handles that allow
        // sharing. The asynchronous option opens the handle for overlapped IO, which matches
        // isAsync on the stream.
        var handle = File.OpenHandle(device.DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.Asynchronous);
        // A buffer size of 0 turns off FileStream buffering, so each write goes straight to the
        // device. The stream owns the handle and closes it when the channel is disposed.
        return new StreamChannel(new FileStream(handle, FileAccess.ReadWrite, 0, isAsync: true));
    }

    private static List<AttachedUsbPrinter> Enumerate()
    {
        var found = new List<AttachedUsbPrinter>();
        var interfaceClass = UsbPrintInterface;
        var set = SetupDiGetClassDevs(ref interfaceClass, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        // Zero or INVALID_HANDLE_VALUE (-1) means the set could not be built. The empty list is
        // then returned, with no destroy call needed.
        if (set == IntPtr.Zero || set == new IntPtr(-1)) return found;
        try
        {
            var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            // The index runs from 0 until the enumeration call returns false, which ends the list.
            // The same data structure is reused because each call fills it.
            for (var index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceClass, index, ref data); index++)
            {
                var info = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                var path = DevicePath(set, ref data, ref info);
                // Interfaces without a readable path, or whose path the identifier reader cannot
                // parse, are skipped silently.
                if (path is null || !UsbPrinterIdentifier.TryRead(path, out var vendor, out var product)) continue;

                // The friendly name is preferred, then the device description, then an empty
                // string.
                var name = Property(set, ref info, SpdrpFriendlyName) ?? Property(set, ref info, SpdrpDeviceDescription) ?? string.Empty;
                var location = Property(set, ref info, SpdrpLocationInformation) ?? string.Empty;
                found.Add(new AttachedUsbPrinter(
                    new UsbPrinterAddress(vendor, product, SerialOf(path), location, name),
                    PortName(set, ref data),
                    path));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return found;
    }

    // "\\?\usb#vid_0416&pid_5011#SERIAL#{guid}": the third part is the serial, unless Windows made
    // an instance id up (it then holds '&').
    private static string SerialOf(string path)
    {
        // A third part such as "ABC123" is kept as the serial. A third part such as "5&2f&0&1"
        // gives an empty serial, and so does a path with fewer than three parts.
        var parts = path.Split('#');
        return parts.Length >= 3 && !parts[2].Contains('&', StringComparison.Ordinal) ? parts[2] : string.Empty;
    }

    private static string? DevicePath(IntPtr set, ref DeviceInterfaceData data, ref DeviceInfoData info)
    {
        // The first call passes no buffer and is made only to learn the byte count needed. Its
        // false result is expected and ignored.
        SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out var required, IntPtr.Zero);
        if (required <= 0) return null;
        var buffer = Marshal.AllocHGlobal(required);
        try
        {
            // cbSize is that of the fixed part: 8 on 64-bit, 6 on 32-bit Windows.
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
            // The detail buffer holds a 4-byte cbSize followed by the UTF-16 path, so the string
            // is read from offset 4. This second call also fills info, which the property reads
            // need.
            return SetupDiGetDeviceInterfaceDetail(set, ref data, buffer, required, out _, ref info)
                ? Marshal.PtrToStringUni(buffer + 4)
                : null;
        }
        finally
        {
            // The unmanaged buffer is freed on every path, including a failed detail call.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string? Property(IntPtr set, ref DeviceInfoData info, int property)
    {
        var buffer = new byte[1024];
        // A size over 2 rejects a value that is only a UTF-16 terminator, and trailing nulls are
        // trimmed. A value needing more than 1024 bytes makes the call fail and reads as null.
        return SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, buffer.Length, out var size) && size > 2
            ? System.Text.Encoding.Unicode.GetString(buffer, 0, size).TrimEnd('\0')
            : null;
    }

    // The interface's "Device Parameters" hold the port usbprint assigned: a base name and a number.
    private static string PortName(IntPtr set, ref DeviceInterfaceData data)
    {
        if (!OperatingSystem.IsWindows()) return string.Empty;
        var key = SetupDiOpenDeviceInterfaceRegKey(set, ref data, 0, KeyRead);
        if (key == IntPtr.Zero || key == new IntPtr(-1)) return string.Empty;
        // The SafeRegistryHandle owns the key, so disposing the RegistryKey closes it.
        using var registry = RegistryKey.FromHandle(new SafeRegistryHandle(key, ownsHandle: true));
        // Base Name "USB" with Port Number 1 gives "USB001". A missing base name falls back to
        // "USB", and a Port Number that is absent or not an int gives an empty string.
        return registry.GetValue("Port Number") is int number
            ? FormattableString.Invariant($"{registry.GetValue("Base Name") as string ?? "USB"}{number:D3}")
            : string.Empty;
    }

    /// <summary>A device opened as a file: raw bytes both ways.</summary>
    private sealed class StreamChannel(FileStream stream) : IPrinterChannel
    {
        public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken) =>
            stream.WriteAsync(bytes, cancellationToken);

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
            stream.ReadAsync(buffer, cancellationToken);

        /// <summary>
        /// Disposing the channel disposes the stream, which closes the device handle.
        /// </summary>
        public ValueTask DisposeAsync() => stream.DisposeAsync();
    }

    /// <summary>
    /// These structs mirror SP_DEVICE_INTERFACE_DATA and SP_DEVINFO_DATA. Size must hold the
    /// marshalled size before each call, as the loops above set it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClass;
        public int Flags;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid interfaceClass, int index, ref DeviceInterfaceData data);

    /// <summary>
    /// Two overloads exist so the size probe can pass a null info pointer, while the second call
    /// fills a DeviceInfoData.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData data, IntPtr detail, int size, out int required, IntPtr info);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData data, IntPtr detail, int size, out int required, ref DeviceInfoData info);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData info, int property, out int type, byte[] buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiOpenDeviceInterfaceRegKey(IntPtr set, ref DeviceInterfaceData data, int reserved, int access);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}
