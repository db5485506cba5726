/*
 * Declares the port, available only with the replication edition feature, that checks a signature
 * against a coordinator claim payload.
 */
using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

[EditionFeature(Feature.Replication)]
public interface ICoordinatorClaimVerifier
{
    bool Verifies(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature);
}
