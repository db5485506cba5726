/*
 * Holds a posting's source record, document number, subject, optional period and optional payslip
 * id.
 */
using System;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

public sealed record AccountLineName(int SourceType, Guid SourceUid, string DocumentNumber, string Subject, DateOnly? From, DateOnly? To, Guid? PayslipUid = default)
{
}
