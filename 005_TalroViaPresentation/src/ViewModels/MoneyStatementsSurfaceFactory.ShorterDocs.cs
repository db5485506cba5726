/*
 * Builds a money statements surface, returned as object, for an account code, range and user, with
 * a callback that closes it.
 */
namespace TalroVia.Presentation.ViewModels;

using System;

using TalroVia.Application.Reporting;
using TalroVia.Application.Security;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MoneyStatements)]
public delegate object MoneyStatementsSurfaceFactory(int accountCode, ReportRange range, UserActor actor, Action close);
