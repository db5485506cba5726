/*
 * Derives a key filling the destination from a secret and salt with Argon2id, after checking the
 * parameters, a non-empty destination and a salt of at least 16 bytes. The copies of secret and
 * salt, and the derived bytes, are zeroed in the finally block whether derivation succeeds or
 * throws.
 */
using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using TalroVia.Core.Security;

namespace TalroVia.Domain.Security;

/// <summary>
/// Argon2id via the Konscious implementation.
/// </summary>
public sealed class Argon2idKdf : IMemoryHardKdf
{
    public void Derive(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt,
                       Argon2idParameters parameters, Span<byte> destination)
    {
        // All checks run before any copy is made, so a refused call leaves nothing to wipe.
        parameters.Validate();
        if (destination.IsEmpty)
        {
            throw new ArgumentException("A derived key must have a length.", nameof(destination));
        }
        if (salt.Length < 16)
        {
            throw new ArgumentException(
                "A credential salt is at least 16 bytes.", nameof(salt));
        }

        // The Argon2id object holds the secret as a byte array, and so does the salt; both are wiped.
        var secretBytes = secret.ToArray();
        var saltBytes = salt.ToArray();
        // Starts null so the finally block zeroes it only if GetBytes returned.
        byte[]? derived = null;
        try
        {
            using var argon2 = new Argon2id(secretBytes)
            {
                Salt = saltBytes,
                MemorySize = parameters.MemoryKibibytes,
                Iterations = parameters.Iterations,
                DegreeOfParallelism = parameters.Parallelism,
            };

            // Asking for exactly destination.Length bytes lets CopyTo fill the destination without
            // overflow.
            derived = argon2.GetBytes(destination.Length);
            derived.CopyTo(destination);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
            CryptographicOperations.ZeroMemory(saltBytes);
            if (derived is not null)
            {
                CryptographicOperations.ZeroMemory(derived);
            }
        }
    }
}
