/*
 * Reports whether the computer is online and raises Changed when that changes.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IConnectivityMonitor
{
    bool IsOnline { get; }

    event EventHandler Changed;
}
