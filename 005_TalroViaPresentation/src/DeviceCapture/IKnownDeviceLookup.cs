using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>Finds what the shop already knows about a scanned device code.</summary>
public interface IKnownDeviceLookup
{
    /// <summary>The device that carries <paramref name="code"/>, or null when the code is new.</summary>
    Task<KnownDevice?> FindAsync(string code, CancellationToken cancellationToken);
}
