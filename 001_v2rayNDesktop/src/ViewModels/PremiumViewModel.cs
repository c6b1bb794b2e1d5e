/*
 * Runs a purchase tab: it loads a catalogue of plans and payment channels, creates an order for
 * the chosen plan and channel, opens the resolved pay page in a browser, and polls pending orders
 * until each is paid, refunded, failed or past its deadline. Redeem, refresh and pay share the
 * IsBusy flag and end with UpdateStatus, which re-reads the stored entitlement to set the
 * membership and expiry texts. The tunnel is paused before checkout opens and resumed when a poll
 * sees payment, when the pending list drains, or when the page is hidden. Pending orders sit in
 * one bounded list that a single polling loop walks.
 */
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using Obvora.Core.Entitlement;
using Obvora.Core.Payment;
using Obvora.Core.Promo;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.ViewModels;

/// <summary>
/// Premium tab: plan purchase through the catalogue's payment channels, order polling
/// and code redemption.
/// </summary>
public partial class PremiumViewModel : MyReactiveObject
{
    /// <summary>
    /// Delay between polling rounds; each round checks every pending order once.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Added to the creation time to form each order's deadline, after which the order is dropped
    /// with a timeout text instead of being polled again.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan OrderCooldown = TimeSpan.FromSeconds(5);
    /// <summary>
    /// TrackOrder drops the oldest orders once the list grows past this count.
    /// </summary>
    private const int MaxPendingOrders = 5;

    /// <summary>
    /// Token source of the running polling loop; Cancel and each newly started loop cancel it.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _skipBrowserForTest;
    /// <summary>
    /// True while a polling loop runs, so TrackOrder starts a second loop only when none is active.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Kept oldest first, so the last entry is the most recent order, the one allowed to change
    /// OrderText.
    /// </summary>
    private readonly List<PendingOrder> _pendingOrders = new();

    [Reactive]
    public partial string StatusText { get; set; }

    [Reactive]
    public partial bool IsEntitled { get; set; }

    [Reactive]
    public partial string RedeemCode { get; set; }

    [Reactive]
    public partial bool IsBusy { get; set; }

    [Reactive]
    public partial string OrderText { get; set; }

    /// <summary>Restore code returned with a paid order.</summary>
    [Reactive]
    public partial string RestoreCode { get; set; }

    [Reactive]
    public partial bool HasRestoreCode { get; set; }

    [Reactive]
    public partial bool CatalogAvailable { get; set; }

    [Reactive]
    public partial ChannelOption? SelectedChannel { get; set; }

    [Reactive]
    public partial bool HasCodes { get; set; }

    [Reactive]
    public partial bool CodesEmpty { get; set; }

    [Reactive]
    public partial PlanOption? SelectedPlan { get; set; }

    [Reactive]
    public partial string PayButtonText { get; set; }

    [Reactive]
    public partial string PayTotalPlan { get; set; }

    [Reactive]
    public partial string PayTotalAmount { get; set; }

    [Reactive]
    public partial string ValidUntilText { get; set; }

    /// <summary>
    /// True only when the user is entitled and PremiumSlotNotice.Current also holds.
    /// </summary>
    [Reactive]
    public partial bool PremiumSlotHeld { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> RedeemCmd { get; }
    public ReactiveCommand<PlanOption, RxVoid> PayCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> PaySelectedCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RefreshCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoadCodesCmd { get; }

    /// <summary>Clipboard writer wired up by the view pieces that own a window.</summary>
    public Func<string, Task>? CopyHandler { get; set; }

    /// <summary>
    /// Does nothing, not even the copied notice, while CopyHandler is unset.
    /// </summary>
    public ReactiveCommand<string, RxVoid> CopyCmd { get; }

    public BulkObservableCollection<PlanOption> Plans { get; } = [];
    public BulkObservableCollection<ChannelOption> Channels { get; } = [];
    public BulkObservableCollection<PurchasedCodeRow> Codes { get; } = [];

    public PremiumViewModel()
    {
        _config = AppManager.Instance.Config;

        // Starts the texts empty so RedeemAsync can Trim RedeemCode and the view binds to non-null
        // strings.
        OrderText = RestoreCode = RedeemCode = StatusText = "";
        RedeemCmd = ReactiveCommand.CreateFromTask(RedeemAsync);
        PayCmd = ReactiveCommand.CreateFromTask<PlanOption>(PayAsync);
        // Pays the selected plan; with no plan selected it only shows a prompt.
        PaySelectedCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            if (SelectedPlan is not null)
            {
                await PayAsync(SelectedPlan);
            }
            else
            {
                NoticeManager.Instance.Enqueue(SR.SelectPlan);
            }
        });
        PayButtonText = SR.Continue;
        PayTotalPlan = PayTotalAmount = ValidUntilText = "";
        // Keeps the pay summary in step with the selection; with no plan it shows the select-plan
        // prompt and an empty amount.
        this.WhenAnyValue(x => x.SelectedPlan).Subscribe(p =>
        {
            PayTotalPlan = p?.LongTitle ?? SR.SelectPlan;
            PayTotalAmount = p?.PriceText ?? "";
        });
        RefreshCmd = ReactiveCommand.CreateFromTask(RefreshAsync);
        LoadCodesCmd = ReactiveCommand.CreateFromTask(LoadCodesAsync);
        CopyCmd = ReactiveCommand.CreateFromTask<string>(CopyAsync);

        // Status comes synchronously from the local store; the catalogue is fetched without
        // awaiting and its result is posted to the UI thread later.
        UpdateStatus();
        _ = LoadCatalogAsync();
    }

    /// <summary>
    /// Cancelling makes the loop's pending delay throw OperationCanceledException, which
    /// PollOrdersAsync swallows; its finally then clears _polling because _pollCts still points at
    /// that loop's source.
    /// </summary>
    public void Cancel() => _pollCts?.Cancel();

    private async Task CopyAsync(string code)
    {
        if (CopyHandler is not null)
        {
            await CopyHandler(code);
            NoticeManager.Instance.Enqueue(SR.Copied);
        }
    }

    private void UpdateStatus()
    {
        // Entitlement is read from the store on every call, so each redeem, refresh, pay or poll
        // outcome shows the current stored state.
        var record = EntitlementStore.Read();
        IsEntitled = EntitlementStore.IsEntitled();
        PremiumSlotHeld = IsEntitled && PremiumSlotNotice.Current;

        if (IsEntitled && record is not null)
        {
            // Uses ExpiresAtMillis when positive, otherwise ValidUntilMillis. Remaining days round
            // up and clamp at zero: an expiry 36 hours ahead gives 1.5 days and shows 2; a past
            // expiry shows 0.
            var localTime = DateTimeOffset.FromUnixTimeMilliseconds(
                record.ExpiresAtMillis > 0 ? record.ExpiresAtMillis : record.ValidUntilMillis).ToLocalTime();
            var remaining = Math.Max(0, (int)Math.Ceiling((localTime - DateTimeOffset.Now).TotalDays));
            StatusText = SR.VipDesc;
            ValidUntilText = $"{string.Format(SR.ValidUntil, SR.DateText(localTime))} · {string.Format(SR.RemainingDays, remaining)}";
        }
        else
        {
            StatusText = SR.NotMember;
            ValidUntilText = "";
        }
    }

    private bool _pageShown;

    /// <summary>
    /// Records visibility so LoadCatalogAsync can warm the probe again once the pay hosts arrive.
    /// </summary>
    public void OnPageShown()
    {
        _pageShown = true;
        if (!IsEntitled)
        {
            // Warm once the catalogue (and with it the pay-host list) is actually in
            // hand — pages shown earlier had nothing to probe yet.
            PayGatewayProbe.Instance.Warm(_payBases);
        }
    }

    /// <summary>
    /// Clears the flag so a catalogue arriving later doesn't warm the probe for a hidden page.
    /// </summary>
    public void OnPageHidden()
    {
        _pageShown = false;

        // Leaving the tab ends the payment interlude, so the tunnel comes back.
        _ = PaymentVpnPause.ResumeIfPausedAsync();
    }

    /// <summary>
    /// Empty until the catalogue loads, so a warm before then has no hosts to probe.
    /// </summary>
    private IReadOnlyList<string> _payBases = Array.Empty<string>();

    /// <summary>
    /// Stores the pay hosts before switching threads and re-runs OnPageShown if the page is already
    /// visible, so the warm gets the real host list.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        var catalog = await ExternalEntitlementApi.Instance.CatalogAsync();
        _payBases = catalog?.PayBases ?? [];
        if (_pageShown)
        {
            OnPageShown();
        }
        // Collections and reactive properties are changed only on the UI thread; a null catalogue
        // just marks it unavailable.
        Dispatcher.UIThread.Post(() =>
        {
        if (catalog is null)
        {
            CatalogAvailable = false;
            return;
        }

        // Longest plan first, and the first is marked best only when there are two or more. Plans
        // of 30, 365 and 90 days become 365, 90, 30 with 365 marked; on equal lengths the stable
        // sort keeps catalogue order, so the earlier entry wins.
        var ordered = catalog.Plans.OrderByDescending(p => p.Days).ToList();
        var best = ordered.FirstOrDefault();
        Plans.ReplaceRange(ordered.Select(p => new PlanOption
        {
            ProductId = p.ProductId,
            Title = SR.PlanName(p.ProductId),
            Days = string.Format(SR.PlanDays, p.Days),
            DayCount = p.Days,
            PriceCny = p.PriceCny,
            IsBest = ReferenceEquals(p, best) && ordered.Count > 1
        }));
        // Preselects the best plan, or the only plan when just one exists.
        SelectedPlan = Plans.FirstOrDefault(p => p.IsBest) ?? Plans.FirstOrDefault();

        Channels.ReplaceRange(catalog.Channels.Select(c => new ChannelOption { Id = c, Name = SR.ChannelName(c) }));
        SelectedChannel = Channels.FirstOrDefault();

        // Payment needs at least one plan and one channel.
        CatalogAvailable = Plans.Count > 0 && Channels.Count > 0;
        });
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        // The verifying text stays until UpdateStatus in finally replaces it, even when the
        // refresh throws.
        StatusText = SR.Verifying;
        try
        {
            await EntitlementCoordinator.Instance.RefreshAsync(_config);
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    private async Task RedeemAsync()
    {
        // Empty or whitespace-only input returns before the busy flag is set.
        var code = RedeemCode.Trim();
        if (code.Length == 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Granted clears the input; Rejected shows its reason; any other outcome is reported
            // as unreachable.
            switch (await EntitlementCoordinator.Instance.RedeemAsync(_config, code))
            {
                case ExternalRedeemOutcome.Granted:
                    NoticeManager.Instance.Enqueue(SR.RedeemSuccess);
                    RedeemCode = "";
                    break;

                case ExternalRedeemOutcome.Rejected rejected:
                    NoticeManager.Instance.Enqueue(SR.ErrorText(rejected.Reason));
                    break;

                default:
                    NoticeManager.Instance.Enqueue(SR.RedeemUnreachable);
                    break;
            }
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    private async Task PayAsync(PlanOption plan)
    {
        var channel = SelectedChannel?.Id;
        // The IsBusy check also blocks a second order during the cooldown delay, since busy stays
        // set until finally.
        if (channel is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        // Clears the previous order's restore code before a new order starts.
        HasRestoreCode = false;
        RestoreCode = "";

        try
        {
            var order = await ExternalEntitlementApi.Instance.CreateOrderAsync(
                plan.ProductId, channel, EntitlementCoordinator.IncludePremiumNodes(_config));

            if (order is null)
            {
                var rejection = ExternalEntitlementApi.Instance.LastOrderRejection;
                // Retry time is rounded up to whole minutes with a minimum of one: 61 seconds
                // gives (61+59)/60 = 2, and 0 seconds gives 0, raised to 1.
                var rateLimited = rejection?.Code == "order_rate_limited";
                var notice = rateLimited
                    ? string.Format(SR.OrderRateLimited, Math.Max(1, (rejection!.RetryAfterSeconds + 59) / 60))
                    : SR.RedeemUnreachable;
                OrderText = notice;
                NoticeManager.Instance.Enqueue(notice);
                return;
            }

            OrderText = string.Format(SR.OrderWaiting, order.OrderNo);
            PromoStats.Instance.Count(PromoStats.Order, $"{plan.ProductId}:{channel}");

            // Checkout may stall behind the tunnel, so pause it while paying.
            await PaymentVpnPause.PauseForPaymentAsync();
            // The hint is added only if the pause took effect.
            if (PaymentVpnPause.IsPaused)
            {
                OrderText += "\n" + SR.PayPausedHint;
            }

            // The pay link is resolved against the order's own pay hosts; the browser opens unless
            // the test flag is set.
            var target = await PayGatewayProbe.Instance.ResolveAsync(order.PayUrl, order.PayBases);
            if (!_skipBrowserForTest)
            {
                ProcUtils.ProcessStart(target);
            }

            // The deadline is fixed at creation: now plus PollTimeout.
            TrackOrder(new PendingOrder(order.OrderNo, plan.ProductId, channel, order.PayUrl,
                DateTimeOffset.UtcNow + PollTimeout) { PayBases = order.PayBases });

            // A short cooldown keeps a fast clicker from driving the endpoint into a limit.
            await Task.Delay(OrderCooldown);
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    /// <summary>
    /// Appends the order and trims the oldest ones, so a sixth order drops the first; it starts a
    /// polling loop only when none is running.
    /// </summary>
    private void TrackOrder(PendingOrder order)
    {
        _pendingOrders.Add(order);
        while (_pendingOrders.Count > MaxPendingOrders)
        {
            _pendingOrders.RemoveAt(0);
        }

        if (!_polling)
        {
            _ = PollOrdersAsync();
        }
    }

    /// <summary>
    /// Loops while orders remain, sleeping PollInterval and then checking each order; it ends on
    /// payment, on an empty list, on cancellation, or on an exception, which is logged.
    /// </summary>
    private async Task PollOrdersAsync()
    {
        _polling = true;
        // Cancels any earlier loop's token before taking over _pollCts.
        _pollCts?.Cancel();
        var cts = new CancellationTokenSource();
        _pollCts = cts;

        try
        {
            while (_pendingOrders.Count > 0)
            {
                await Task.Delay(PollInterval, cts.Token);

                // Iterates over a copy because the cases below remove entries from the list.
                foreach (var pending in _pendingOrders.ToList())
                {
                    var orderNo = pending.OrderNo;

                    // Only the most recent order drives the visible order text.
                    var latest = _pendingOrders.Count > 0 && _pendingOrders[^1].OrderNo == orderNo;

                    // An expired order is dropped without a server call.
                    if (DateTimeOffset.UtcNow > pending.Deadline)
                    {
                        _pendingOrders.RemoveAll(o => o.OrderNo == orderNo);
                        if (latest)
                        {
                            OrderText = SR.OrderTimeout;
                        }
                        continue;
                    }

                    // Any status other than paid, refunded or failed leaves the order in the list
                    // for the next round.
                    var status = await EntitlementCoordinator.Instance.PollOrderAsync(_config, orderNo, cts.Token);

                    switch (status)
                    {
                        case ExternalOrderStatus.Paid paid:
                            PromoStats.Instance.Count(PromoStats.Paid, pending.ProductId);
                            // One paid order ends the whole wait: every pending order is cleared
                            // and the method returns, so it resumes the tunnel itself.
                            _pendingOrders.Clear();
                            OrderText = SR.OrderPaid;
                            RestoreCode = paid.RestoreCode ?? "";
                            HasRestoreCode = RestoreCode.Length > 0;
                            NoticeManager.Instance.Enqueue(SR.RedeemSuccess);
                            UpdateStatus();

                            // The paid config is already applied; don't leave the user tunnelled in.
                            _ = PaymentVpnPause.ResumeIfPausedAsync();
                            return;

                        case ExternalOrderStatus.Refunded:
                            // A refund clears the restore code only when it concerns the latest
                            // order; status is re-read either way.
                            _pendingOrders.RemoveAll(o => o.OrderNo == orderNo);
                            if (latest)
                            {
                                OrderText = SR.OrderRefunded;
                                RestoreCode = "";
                                HasRestoreCode = false;
                            }
                            UpdateStatus();
                            break;

                        case ExternalOrderStatus.Failed failed:
                            _pendingOrders.RemoveAll(o => o.OrderNo == orderNo);
                            if (latest)
                            {
                                OrderText = string.Format(SR.OrderFailed, SR.ErrorText(failed.Reason));
                            }
                            break;
                    }
                }
            }

            // Reached when timeouts, refunds or failures have emptied the list, so the tunnel
            // comes back without a payment.
            _ = PaymentVpnPause.ResumeIfPausedAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logging.SaveLog("PremiumViewModel.PollOrders", ex);
        }
        finally
        {
            // Only the loop whose token is still current clears the flag, so a replaced loop
            // doesn't mark its successor as stopped.
            if (_pollCts == cts)
            {
                _polling = false;
            }
        }
    }

    /// <summary>
    /// Fetches the server's code list and merges a code redeemed on this machine, then builds rows
    /// on the UI thread.
    /// </summary>
    private async Task LoadCodesAsync()
    {
        IsBusy = true;
        try
        {
            var codes = await ExternalEntitlementApi.Instance.PurchasedCodesAsync();

            // A code redeemed on this machine leaves the server list, so keep it
            // visible here or its owner can't find it again.
            var redeemed = RedeemedCodeStore.MissingFrom(codes, RedeemedCodeStore.Read());

            Dispatcher.UIThread.Post(() =>
            {
            // A null list, meaning the server didn't answer, yields no server rows.
            var rows = codes?.Select(c => new PurchasedCodeRow
            {
                Code = c.Code,
                Detail = $"{SR.PlanName(c.ProductId)} · {DateTimeOffset.FromUnixTimeMilliseconds(c.PaidAtMillis).ToLocalTime():yyyy-MM-dd} · {c.OrderNo}"
            }).ToList() ?? [];

            if (redeemed is not null)
            {
                // The locally redeemed code is listed first.
                rows.Insert(0, new PurchasedCodeRow
                {
                    Code = redeemed.Code,
                    Detail = string.Format(SR.RedeemedHere, DateTimeOffset.FromUnixTimeMilliseconds(redeemed.RedeemedAtMillis).ToLocalTime().ToString("yyyy-MM-dd"))
                });
            }

            Codes.ReplaceRange(rows);
            // HasCodes is true when the server answered or a local row exists; CodesEmpty means it
            // answered with no codes at all. With no answer and no local code both stay false and
            // the unreachable notice shows.
            HasCodes = codes is not null || rows.Count > 0;
            CodesEmpty = HasCodes && rows.Count == 0;

            if (codes is null)
            {
                NoticeManager.Instance.Enqueue(SR.RedeemUnreachable);
            }
            });
        }
        finally
        {
            // Busy is cleared once the rows are posted, which may happen before the UI thread has
            // applied them.
            IsBusy = false;
        }
    }

    /// <summary>One order awaiting payment.</summary>
    private sealed record PendingOrder(string OrderNo, string ProductId, string Channel, string PayUrl,
        DateTimeOffset Deadline)
    {
        /// <summary>
        /// Pay hosts returned with the order, kept alongside it in the pending list.
        /// </summary>
        public IReadOnlyList<string> PayBases { get; init; } = [];
    }
}
