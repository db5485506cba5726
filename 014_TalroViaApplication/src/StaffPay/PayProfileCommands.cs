/*
 * Immutable request and result records for staff pay writes, all gated to the StaffPay edition
 * feature. Profile writes carry only the fields to change, while holiday writes name a day range;
 * both also carry an actor and a request key. Results report the write step and uid, or a verdict.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;
/// <summary>One profile write. What arrives is what to change — <c>null</c> leaves a
/// field as it stands.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ProfileWrite(
    Guid StaffUid,
    IReadOnlyList<DayOfWeek>? WeeklyOffDays,
    int? StandardMinutes,
    TimeOnly? ShiftStart,
    decimal? OvertimeMultiplier,
    Money? OvertimeAmountPerHour,
    bool? PaysWeekOffsAndHolidays,
    Guid ActorUid,
    Guid RequestKey);
/// <summary>
/// Previous is nullable, so callers must handle results without an earlier profile.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ProfileWriteResult(WriteStep Step, Guid Uid, PayProfileRecord? Previous);
[EditionFeature(Feature.StaffPay)]
public sealed record HolidayWrite(
    string Name,
    DateOnly FirstDay,
    DateOnly LastDay,
    Guid ActorUid,
    Guid RequestKey);
[EditionFeature(Feature.StaffPay)]
public sealed record HolidayWriteResult(WriteStep Step, Guid Uid);
/// <summary>
/// Removal reports a verdict plus a holiday record that may be null.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record HolidayRemoveResult(StaffPayVerdict Verdict, PayHolidayRecord? Holiday);
