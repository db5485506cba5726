using System;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.StaffPay;

/// <summary>طلب صرف قرض لموظّف مع الصندوق/المصرف ومُنفّذ العمليّة.</summary>
/// <param name="Request">طلب الكتابة.</param>
/// <param name="StaffName">اسم الموظف للظهور على القسيمة.</param>
/// <param name="Account">الصندوق/المصرف.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record LoanWrite(
    GiveLoan Request,
    string StaffName,
    FinancialAccount Account,
    Guid ActorUid);

/// <summary>طلب سداد قرض موظّف مع الصندوق/المصرف ومُنفّذ العمليّة.</summary>
/// <param name="Request">طلب الكتابة.</param>
/// <param name="StaffName">اسم الموظف للظهور على القسيمة.</param>
/// <param name="Account">الصندوق/المصرف.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record RepaymentWrite(
    RepayLoan Request,
    string StaffName,
    FinancialAccount Account,
    Guid ActorUid);

/// <summary>طلب تغيير الأقساط على حساب موظّف.</summary>
/// <param name="Request">طلب الكتابة.</param>
/// <param name="StaffName">اسم الموظف للظهور على القسيمة.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record InstalmentWrite(
    ChangeInstalment Request,
    string StaffName,
    Guid ActorUid);

/// <summary>طلب شطب رصيد على حساب موظّف.</summary>
/// <param name="Request">طلب الكتابة.</param>
/// <param name="StaffName">اسم الموظف للظهور على القسيمة.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record WriteOffWrite(
    WriteOff Request,
    string StaffName,
    Guid ActorUid);

/// <summary>طلب إدخال أرصدة الافتتاح لموظّف.</summary>
/// <param name="Request">طلب الكتابة.</param>
/// <param name="StaffName">اسم الموظف للظهور على القسيمة.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record OpeningWrite(
    EnterOpeningBalances Request,
    string StaffName,
    Guid ActorUid);

/// <summary>طلب إبطال قسيمة.</summary>
/// <param name="Request">طلب الإبطال.</param>
/// <param name="ActorUid">مُنفّذ العمليّة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record VoidWrite(
    VoidPayslip Request,
    Guid ActorUid);

/// <summary>قسيمة «مُعلَّقة» مع رقمها ومدّتها.</summary>
/// <param name="Uid">مُعرّف القسيمة.</param>
/// <param name="DocumentNumber">الرقم الظاهر (#رقم).</param>
/// <param name="BusinessNumber">الرقم التسلسلي.</param>
/// <param name="From">بداية القسيمة.</param>
/// <param name="To">نهاية القسيمة.</param>
[EditionFeature(Feature.StaffLedger)]
public sealed record StandingPayslip(
    Guid Uid,
    string DocumentNumber,
    long BusinessNumber,
    DateOnly From,
    DateOnly To);
