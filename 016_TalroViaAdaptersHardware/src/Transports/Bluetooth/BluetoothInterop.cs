/*
 * Asks the Windows Bluetooth API two questions for printer discovery: whether any radio is
 * enumerated, and which devices the machine already knows. Both use the native find-first,
 * find-next and close pattern, where every find handle must be closed once the search ends. Each
 * marshalled structure carries its own byte size so the API can tell which layout it was given.
 * The private structs mirror the native layouts field for field, so their order and marshalling
 * attributes must stay as they are.
 */
using System.Runtime.InteropServices;

namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// The Windows Bluetooth API (bthprops.cpl) as printer discovery reads it: whether a radio is up,
/// and the devices the machine remembers. Windows only; callers check the platform first.
/// </summary>
internal static class BluetoothInterop
{
    private const string Library = "bthprops.cpl";

    /// <summary>True when the machine has a radio that is switched on (a switched-off radio is not enumerated).</summary>
    internal static bool RadioOn()
    {
        var parameters = new FindRadioParams { Size = Marshal.SizeOf<FindRadioParams>() };
        // Only the first radio matters. A zero find handle means none was enumerated, and on that
        // path there is nothing to close.
        var find = BluetoothFindFirstRadio(ref parameters, out var radio);
        if (find == IntPtr.Zero) return false;
        // The radio handle and the search handle are both released before answering, the radio
        // with CloseHandle and the search with its own close call.
        CloseHandle(radio);
        BluetoothFindRadioClose(find);
        return true;
    }

    /// <summary>The devices the machine remembers or has authenticated, without a fresh inquiry.</summary>
    internal static IReadOnlyList<ReportedBluetoothDevice> Remembered()
    {
        // Authenticated, remembered and connected devices are asked for, unknown ones are not.
        // With no inquiry and a zero timeout multiplier, the call answers from what Windows
        // already holds rather than scanning for devices. A zero radio handle searches all radios.
        var search = new DeviceSearchParams
        {
            Size = Marshal.SizeOf<DeviceSearchParams>(),
            ReturnAuthenticated = true,
            ReturnRemembered = true,
            ReturnUnknown = false,
            ReturnConnected = true,
            IssueInquiry = false,
            TimeoutMultiplier = 0,
            Radio = IntPtr.Zero,
        };
        var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
        var found = new List<ReportedBluetoothDevice>();
        var find = BluetoothFindFirstDevice(ref search, ref info);
        // A zero handle means no device matched, and the empty list is returned.
        if (find == IntPtr.Zero) return found;
        try
        {
            do
            {
                // The device filled in by the first-device call is recorded before the next call
                // runs, so it is not skipped.
                found.Add(new ReportedBluetoothDevice(info.Address, info.ClassOfDevice, info.Name ?? string.Empty, info.Authenticated));
                // A fresh structure with its size set goes in before each next call, so no field
                // of the previous device carries over.
                info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
            }
            while (BluetoothFindNextDevice(find, ref info));
        }
        finally
        {
            // The search is closed even if building an entry throws.
            BluetoothFindDeviceClose(find);
        }
        return found;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FindRadioParams
    {
        public int Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSearchParams
    {
        public int Size;
        [MarshalAs(UnmanagedType.Bool)] public bool ReturnAuthenticated;
        [MarshalAs(UnmanagedType.Bool)] public bool ReturnRemembered;
        [MarshalAs(UnmanagedType.Bool)] public bool ReturnUnknown;
        [MarshalAs(UnmanagedType.Bool)] public bool ReturnConnected;
        [MarshalAs(UnmanagedType.Bool)] public bool IssueInquiry;
        public byte TimeoutMultiplier;
        public IntPtr Radio;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInfo
    {
        public int Size;
        public ulong Address;
        public uint ClassOfDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool Connected;
        [MarshalAs(UnmanagedType.Bool)] public bool Remembered;
        [MarshalAs(UnmanagedType.Bool)] public bool Authenticated;
        public SystemTime LastSeen;
        public SystemTime LastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport(Library, SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstRadio(ref FindRadioParams parameters, out IntPtr radio);

    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindRadioClose(IntPtr find);

    [DllImport(Library, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr BluetoothFindFirstDevice(ref DeviceSearchParams search, ref DeviceInfo info);

    [DllImport(Library, SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindNextDevice(IntPtr find, ref DeviceInfo info);

    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindDeviceClose(IntPtr find);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
