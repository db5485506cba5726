using System;
namespace TalroVia.Application.Security;

/// <summary>
/// Secret-free target for the Google overlay: it carries neither a reset token nor
/// a generic "has recovery" bit (¬ß5.7).
/// </summary>
public sealed record GoogleRecoveryTarget(
    Guid AdministratorUid,
    string Username,
    string MaskedGoogleEmail);
