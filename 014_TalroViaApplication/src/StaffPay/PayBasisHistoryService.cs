/*
 * Immutable records describing a staff member's pay basis entries, pay profile settings and
 * working pattern, each tagged with the business operations edition feature.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// No validation happens here, so ordering by EffectiveFrom and Revision is left to callers.
/// </summary>
[EditionFeature(Feature.BusinessOperationsModule)]
public sealed record PayBasisRecord(
    Guid Uid,
    Guid StaffUid,
    string StaffName,
    DateOnly EffectiveFrom,
    int Revision,
    PayBasisKind Kind,
    TalroVia.Core.Monetary.Money Amount,
    Guid SetByUid,
    DateTimeOffset SetAt);

/// <summary>
/// Null settings mean no value is given; record equality compares WeeklyOffDays by list reference,
/// not contents.
/// </summary>
[EditionFeature(Feature.BusinessOperationsModule)]
public sealed record PayProfileRecord(
    Guid Uid,
    Guid StaffUid,
    int Revision,
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    int? StandardMinutes,
    TimeOnly? ShiftStart,
    decimal? OvertimeMultiplier,
    TalroVia.Core.Monetary.Money? OvertimeAmountPerHour,
    bool? PaysWeekOffsAndHolidays,
    Guid SetByUid,
    DateTimeOffset SetAt);

/// <summary>
/// Repeats the profile's schedule fields without revision or audit data.
/// </summary>
[EditionFeature(Feature.BusinessOperationsModule)]
public sealed record WorkingPattern(
    Guid StaffUid,
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    int? StandardMinutes,
    TimeOnly? ShiftStart);
