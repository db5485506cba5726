using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Orders click-through: carries what an Insights tile was looking at onto the Live Orders tab, so the
/// operator lands on real sale rows rather than the dashboard's register-close rollup. Deliberately a small value
/// record here — the "orders" → Live Orders mapping and the search/window application live on MainWindow /
/// OrdersListViewModel, which are Avalonia-bound and not unit-testable.
/// </summary>
/// <param name="Target">What the tile was looking at; <see cref="OrdersDrillTarget.Generic"/> for a plain
/// "all orders…" hand-off.</param>
/// <param name="Range">The bounded window, or null for none (strictly "open a fresh order list").</param>
/// <param name="LargestFirst">Open slow-mover at the longest-stalled end rather than the newest end.</param>
public sealed record OrdersDrill(OrdersDrillTarget Target, ReportRange Range, bool LargestFirst);

/// <summary>
/// A register for the Insights filter picker — a plain picklist of the registers AS CONFIGURED
/// (Gap #5). Its order is the Dashboard's reading order (database, Floor: host first), which is exactly the
/// difference from Live Orders' picker. A POCO in its own right — no Avalonia dependency, so the
/// ignore-exit check keeps counting this file.　レジ選択候補
/// </summary>
public sealed record RegisterChoice(Guid? Uid, string Name);

/// <summary>
/// One payment method's share of the period's takings — pre-rendered, so the view binds text rather than
/// carrying formatting logic (POS 性能). Shared by "Money in this period" ("Where the money came in") and the Live
/// Orders header strip; built by <see cref="DashboardShaping.PaymentShareRows"/>.
/// 会計方法ごとの売上
/// </summary>
/// <param name="MethodUid">The payment method.</param>
/// <param name="Name">"Cash", "Credit Card", … — the method's current name.</param>
/// <param name="Amount">"RM 120.00" — rendered at the period money scale (operator display currency).</param>
/// <param name="Percent">"60%" — of the headline takings revenue.</param>
/// <param name="Fraction">The bar's width: <c>Amount ÷ total takings</c>, 0–1 — take revenue, net of refund rebates
/// (one shared basis for bar and percent).</param>
/// <param name="AutomationName">e.g. "Where the money came in: Cash RM 120.00, 60 per cent". The Avalonia
/// trap: a row ItemsControl child that owns a handler or an x:Name fails to set up under the interpreted build, so
/// the rows ride ONE list and the automation names are bound here.</param>
/// <param name="IsEmpty">An e-wallet or custom channel that took none — hidden by default (<c>IncludeZeroRows</c>).</param>
public sealed record PaymentShareRow(
    Guid MethodUid, string Name, string Amount, string Percent, double Fraction, string AutomationName,
    bool IsEmpty = false);

/// <summary>A payment method for the Live Orders header strip's overflow menu — Avalonia-free so the ignore-exit
/// check keeps counting the file.　会計方法（一覧用）</summary>
public sealed record DashboardMethod(Guid Uid, string Name);

/// <summary>The Orders dashboard's lookups — injected, Avalonia-free, like the History cluster's
/// <c>HistoryLoader</c>. The cluster owns the open-Live-Orders behavior; this ViewModel never names a concrete tab.
/// <c>Methods</c> defaults to null so direct test construction works unchanged.　Live Orders header flyouts</summary>
/// <param name="Registers">This branch's registers as configured, reading order — database first, so your host is first.</param>
/// <param name="Coverage">The data-age honesty line's loader. Lives here (not on DashboardProjection)
/// because it needs <c>DateTime.Now</c> — impure, and the projection stays pure.</param>
/// <param name="Methods">Header strip's overflow menu — every payment method, alphabetical.</param>
public sealed record OrdersDashboardLookups
    (Func<IReadOnlyList<RegisterChoice>> Registers, Func<DashboardCoverage> Coverage,
     Func<IReadOnlyList<DashboardMethod>>? Methods = null);
