using System;
using System.Linq;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using TalroVia.Application.Updates;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Updates;

/// <summary>
/// NetSparkle signature verifier that accepts a release if ANY of the trusted Ed25519 keys signs
/// it. Used for key rotation without stranding installed apps: the appcast is signed with
/// the new active key while older installs still only trust the older keys — and vice versa.
/// NetSparkle's stock <see cref="Ed25519Checker"/> accepts exactly one key, so this wraps one
/// checker per key behind the <see cref="ISignatureVerifier"/> interface NetSparkle calls into.
/// </summary>
public sealed class TrustedKeySetVerifier : ISignatureVerifier
{
    private const string LogArea = "release.update";

    private readonly (UpdateSigningKey Key, Ed25519Checker Checker)[] trusted;
    private readonly ILog? diagnostics;

    public TrustedKeySetVerifier(UpdateSigningKeys keys, ILog? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Each key gets its own Strict checker; the size argument is 25 * 1024 * 1024 = 26,214,400
        // bytes.
        trusted = keys.Keys.Select(key => (key, new Ed25519Checker(
            SecurityMode.Strict,
            key.PublicKey,
            "NetSparkle_Ed25519.pub",
            false,
            25 * 1024 * 1024))).ToArray();

        this.diagnostics = diagnostics;
    }

    /// <summary>
    /// Always <see cref="SecurityMode.Strict"/>, regardless of what's assigned — our keys are
    /// fixed, and a "lenient" mode would defeat the whole point.
    /// </summary>
    public SecurityMode SecurityMode { get => SecurityMode.Strict; set { /* ignored */ } }

    /// <summary>
    /// With an empty keyset this returns true, so Verify runs no checks and answers Invalid rather
    /// than Unchecked.
    /// </summary>
    public bool HasValidKeyInformation() => trusted.Length == 0 || trusted.Any(entry => entry.Checker.HasValidKeyInformation());

    /// <summary>
    /// <see cref="ValidationResult.Valid"/> if any trusted key verifies <paramref name="signature"/>;
    /// <see cref="ValidationResult.Unchecked"/> if the keyset holds no usable key information;
    /// otherwise <see cref="ValidationResult.Invalid"/>.
    /// </summary>
    public ValidationResult VerifySignature(string signature, byte[] dataToVerify) =>
        Verify(checker => checker.VerifySignature(signature, dataToVerify));

    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath) =>
        Verify(checker => checker.VerifySignatureOfFile(signature, binaryPath));

    public ValidationResult VerifySignatureOfString(string signature, string data) =>
        Verify(checker => checker.VerifySignatureOfString(signature, data));

    private ValidationResult Verify(Func<Ed25519Checker, ValidationResult> verify)
    {
        // The set reports Unchecked only when no key has usable key information; unusable keys
        // alongside usable ones are simply tried and fail individually.
        if (!HasValidKeyInformation())
        {
            return ValidationResult.Unchecked;
        }

        foreach (var (signingKey, checker) in trusted)
        {
            ValidationResult result;
            try
            {
                result = verify(checker);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                diagnostics?.Write(LogLevel.Warning, LogArea, "signature_check_threw", LogField.Text("key_id", signingKey.Id), LogField.Text("error", ex.GetType().Name));
                continue;
            }

            // Invalid or Unchecked from one key only moves on to the next key; the first Valid
            // wins and later keys are not tried.
            if (result == ValidationResult.Valid)
            {
                diagnostics?.Write(LogLevel.Info, LogArea, "signature_verified", LogField.Text("key_id", signingKey.Id));
                return ValidationResult.Valid;
            }
        }

        // Reached when no key verified, including when every checker threw or the keyset is empty.
        return ValidationResult.Invalid;
    }
}
