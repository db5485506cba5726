/*
 * Hands the session to an incoming user id, giving a cancellable async true or false.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Threading;
using System.Threading.Tasks;

public delegate Task<bool> SessionHandOver(Guid incomingUserUid, CancellationToken cancellationToken);
