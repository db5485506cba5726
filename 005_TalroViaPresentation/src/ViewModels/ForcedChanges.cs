/*
 * Asynchronous credential change for a user Guid. The password comes as ReadOnlyMemory<char>
 * rather than a string, so a caller can pass a slice of a char buffer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;

namespace TalroVia.Presentation.ViewModels;

public delegate Task<UserAdministrationOutcome> ForcedCredentialChange(
    Guid provenUserUid,
    ReadOnlyMemory<char> newPassword,
    CancellationToken cancellationToken);
