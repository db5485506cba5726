using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Whether a copy's read produced readable evidence — a body to judge — or nothing to judge.
/// </summary>
[EditionFeature(Feature.LanSealing)]
public enum LicenceMemoryCopyStatus
{
    /// <summary>Nothing was there to read.</summary>
    Absent,

    /// <summary>The store answered with a body; verify-before-trust is the caller's.</summary>
    Readable,

    /// <summary>The store could not be read and offered no body to test.</summary>
    Unreadable,
}

/// <summary>
/// One durable place a device keeps its last licence token, named so a rejected copy can say
/// which one was rejected.
/// </summary>
[EditionFeature(Feature.LanSealing)]
public interface ILicenceMemoryCopy
{
    /// <summary>What this copy calls itself: <c>database</c>, <c>secure storage</c>.</summary>
    string Name { get; }

    /// <summary>Reads the copy's body.</summary>
    LicenceMemoryCopyAnswer Read();

    /// <summary>Writes a body.</summary>
    bool Write(ReadOnlySpan<byte> body);

    /// <summary>Whether the copy's store authenticates what it returns; none does unless it says so.</summary>
    public bool Authenticated => false;
}

/// <summary>
/// The body is expected only with Readable; Absent and Unreadable carry nothing to judge.
/// </summary>
[EditionFeature(Feature.LanSealing)]
public readonly record struct LicenceMemoryCopyAnswer(LicenceMemoryCopyStatus Status, byte[]? Body);
