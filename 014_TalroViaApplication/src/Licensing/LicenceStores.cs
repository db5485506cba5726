using System;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing
{
    /// <summary>Where the licence binding and its standing are kept.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ILicenceBindingStore
    {
        LicenceBinding Read();
        void RecordAccepted(Guid businessUid, DateTimeOffset acceptedAt);
        void RecordManaged(DateTimeOffset since);
        /// <summary>
        /// Records the standing with the moment it was judged.
        /// </summary>
        void RecordStanding(LicenceStandingKind standing, DateTimeOffset judgedAt);
    }

    /// <summary>Where the licence's device binding is kept.</summary>
    public interface ILicenceDeviceBindingStore
    {
        byte[] Load();
        void Save(ReadOnlySpan<byte> binding);
    }

    /// <summary>The current licence evidence.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ILicenceEvidenceSource
    {
        LicenceEvidence Current { get; }
        void Refresh();
    }

    /// <summary>The platform store a licence memory copy is kept in, per scope.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ILicenceMemoryPlatformStore
    {
        byte[] Read(string scope);
        /// <summary>
        /// Returns whether the copy was written for that scope.
        /// </summary>
        bool Write(string scope, ReadOnlySpan<byte> @record);
    }

    /// <summary>Verifies a licence token's signature and decodes it.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ILicenceTokenSignatureVerifier
    {
        /// <summary>
        /// Checks the signature before decoding.
        /// </summary>
        DecodedLicenceToken Verify(ReadOnlySpan<byte> tokenBytes);
    }

    /// <summary>Where the licence token is kept.</summary>
    public interface ILicenceTokenStore
    {
        byte[] Load();
        void Save(ReadOnlySpan<byte> tokenBytes);
        /// <summary>
        /// Removes the kept token.
        /// </summary>
        void Delete();
    }

    /// <summary>The operating system's current logon session.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface IOsLogonSession
    {
        /// <summary>
        /// Identifies the session, so a change of session can be noticed.
        /// </summary>
        string Current { get; }
    }

    /// <summary>A monotonic tick count.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ITickSource
    {
        /// <summary>
        /// Monotonic, so it does not move when the wall clock is changed.
        /// </summary>
        long TickCount64 { get; }
    }
}
