using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// The address of an RFCOMM service on a Bluetooth device, in the form a Windows Bluetooth socket
/// takes (SOCKADDR_BTH): the device address, the service class to look up, and a channel that is
/// used when no service class is named.
/// </summary>
public sealed class BluetoothEndPoint : EndPoint
{
    /// <summary>The Serial Port Profile service class a receipt printer publishes.</summary>
    public static readonly Guid SerialPort = new("00001101-0000-1000-8000-00805F9B34FB");

    /// <summary>The Windows Bluetooth address family (AF_BTH), which .NET names no member for.</summary>
    public const AddressFamily Family = (AddressFamily)32;

    // addressFamily (2) + btAddr (8) + serviceClassId (16) + port (4), packed.
    private const int Size = 30;

    public BluetoothEndPoint(ulong address, Guid service, int port)
    {
        Address = address;
        Service = service;
        Port = port;
    }

    /// <summary>The 48-bit device address.</summary>
    public ulong Address { get; }

    /// <summary>The service class to look up; <see cref="Guid.Empty"/> when <see cref="Port"/> names the channel.</summary>
    public Guid Service { get; }

    /// <summary>The RFCOMM channel, or 0 to let the service lookup choose it.</summary>
    public int Port { get; }

    public override AddressFamily AddressFamily => Family;

    public override SocketAddress Serialize()
    {
        var socketAddress = new SocketAddress(Family, Size);
        var bytes = new byte[Size];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(2, 8), Address);
        Service.TryWriteBytes(bytes.AsSpan(10, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(26, 4), (uint)Port);
        // The first two octets hold the family, which the SocketAddress already carries.
        for (var i = 2; i < Size; i++)
            socketAddress[i] = bytes[i];
        return socketAddress;
    }

    public override EndPoint Create(SocketAddress socketAddress)
    {
        ArgumentNullException.ThrowIfNull(socketAddress);
        var bytes = new byte[Size];
        for (var i = 0; i < Math.Min(Size, socketAddress.Size); i++)
            bytes[i] = socketAddress[i];
        return new BluetoothEndPoint(
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(2, 8)),
            new Guid(bytes.AsSpan(10, 16)),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(26, 4)));
    }
}
