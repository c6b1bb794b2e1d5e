/*
 * Shows the external account's sign-in state, pages through its order history, reveals restore
 * codes for orders, and runs an email-code form to bind, recover or change the account email.
 * Every server call goes through Call with a token from NewRequest, which links it to the window's
 * lifetime source. Page, code and form calls each keep their current source in their own field,
 * and a handler clears only the field that still points to its own source. While a verification
 * runs, _sessionMutation blocks refresh, paging, reveal, logout and opening the form until a
 * forced refresh reloads the view. A one-second timer keeps the form countdowns current, and
 * closing the window cancels all pending calls.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Obvora.Core.Entitlement;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

public sealed class ExternalAccountWindow : Window
{
    /// <summary>
    /// Parent of every request token, and the token logout uses directly; cancelling it on close
    /// ends each pending call with OperationCanceledException, which each handler swallows.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Each field holds the source of the current call of its kind, or null when idle; handlers
    /// compare with ReferenceEquals before clearing, so a call replaced by a newer one never resets
    /// the newer call's state.
    /// </summary>
    private CancellationTokenSource? _pageRequest, _codeRequest, _formRequest;
    /// <summary>
    /// Tick only calls UpdateForm, so the resend and code-expiry countdowns redraw once a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock _status = Text(SR.AccountUnbound), _session = Text(""), _error = Text(""), _loading = Text(SR.AccountLoading), _empty = Text(SR.AccountNoOrders);
    private readonly StackPanel _orders = new() { Spacing = 12 };
    private readonly Button _bind = Button(SR.AccountBind), _recover = Button(SR.AccountRecover), _change = Button(SR.AccountChangeEmail), _logout = Button(SR.AccountLogout), _refresh = Button(SR.Refresh), _more = Button(SR.AccountMore);
    private readonly StackPanel _form = new() { Spacing = 10, IsVisible = false };
    private readonly TextBlock _formHelp = Text(""), _countdown = Text(""), _formError = Text("");
    private readonly TextBox _email = new() { PlaceholderText = SR.AccountEmail, MaxLength = 254 }, _otp = new() { PlaceholderText = SR.AccountOtp, MaxLength = 6 }, _oldOtp = new() { PlaceholderText = SR.AccountOldOtp, MaxLength = 6 };
    private readonly Button _send = Button(SR.AccountSend), _verify = Button(SR.AccountVerify);
    private readonly CheckBox _confirmMerge = new();
    private readonly StackPanel _codePanel = new() { Spacing = 8, IsVisible = false };
    private readonly SelectableTextBlock _codeText = new() { FontSize = 20, FontWeight = FontWeight.Bold };
    private readonly TextBlock _codeOrder = Text("");
    /// <summary>
    /// Orders shown so far, rebuilt into cards by RenderOrders after every change.
    /// </summary>
    private IReadOnlyList<ExternalAccountOrder> _currentOrders = [];
    /// <summary>
    /// _cursor is the next-page cursor from the last orders reply, and null hides the more button;
    /// while _restoreCode is null the copy and use buttons do nothing.
    /// </summary>
    private string? _cursor, _restoreCode;
    /// <summary>
    /// _account is the last status reply shown, which OpenForm checks for change capability; a
    /// non-null _challenge means a code was sent, which locks the email box and shows the code
    /// fields.
    /// </summary>
    private ExternalAccountResponse? _account, _challenge;
    /// <summary>
    /// Captured when the change form opens; the reply to the change request must still match it.
    /// </summary>
    private ExternalAccountCapabilities? _changeCapabilities;
    /// <summary>
    /// One of "bind", "recover" or "change"; for the first two it is sent as the purpose of the
    /// code request.
    /// </summary>
    private string? _purpose = "bind";
    /// <summary>
    /// Unix milliseconds before which Send stays disabled; 0 means no wait.
    /// </summary>
    private long _resendAt;
    /// <summary>
    /// _formBusy marks a form call in flight, _loggingOut a logout, _sessionMutation a verification
    /// until its refresh finishes, and _closed a window that has closed.
    /// </summary>
    private bool _formBusy, _loggingOut, _sessionMutation, _closed;

    public ExternalAccountWindow()
    {
        Title = SR.AccountTitle;
        Width = 680;
        Height = 760;
        MinWidth = 420;
        MinHeight = 400;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cancel = Button(SR.AccountCancel);
        cancel.Click += (_, _) => CloseForm();
        _send.Click += async (_, _) => await SendCodeAsync();
        _verify.Click += async (_, _) => await VerifyAsync();
        _confirmMerge.IsCheckedChanged += (_, _) => UpdateForm();
        _form.Children.AddRange([
            _formHelp, _email, _send, _countdown,
            _oldOtp, _otp, _confirmMerge, _formError,
            _verify, cancel]);

        var copy = Button(SR.CopyCode);
        copy.Click += async (_, _) => { if (_restoreCode is not null) await AvaUtils.SetClipboardData(this, _restoreCode); };
        var use = Button(SR.AccountUseCode);
        // Closing with the code makes it the window's dialog result for whoever opened it.
        use.Click += (_, _) => { if (_restoreCode is not null) Close(_restoreCode); };
        _codePanel.Children.AddRange([
            _codeOrder, _codeText, Text(SR.SaveCodeCaption),
            Buttons(copy, use)]);

        _bind.Click += (_, _) => OpenForm("bind");
        _recover.Click += (_, _) => OpenForm("recover");
        _change.Click += (_, _) => OpenForm("change");
        _logout.Click += async (_, _) => await LogoutAsync();
        _refresh.Click += async (_, _) => await RefreshAsync();
        _more.Click += async (_, _) => await LoadMoreAsync();
        var support = Button(SR.AccountSupport);
        // Copies a fixed support contact string to the clipboard.
        support.Click += async (_, _) => await AvaUtils.SetClipboardData(this, "support@" + "helpdesk.example");
        Content = new ScrollViewer { Content = new StackPanel {
            Margin = new(24), Spacing = 16,
            Children = {
                new TextBlock { Text = SR.AccountTitle, FontSize = 23, FontWeight = FontWeight.Bold },
                _status, _session,
                Buttons(_bind, _recover, _change, _logout),
                _form,
                Text(SR.AccountHistoryHelp), _refresh, _loading, _error, _empty, _orders, _more,
                _codePanel,
                Text(SR.AccountLegacyHelp), Text(SR.RecoveryHint),
                support
            }}};
        _timer.Tick += (_, _) => UpdateForm();
        // Opening starts the timer and loads status and the first page.
        Opened += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        // _closed is set first so continuations still awaiting skip their refresh; the lifetime
        // source is cancelled before the slots are cleared, then disposed.
        Closed += (_, _) => { _closed = true; _timer.Stop(); _lifetime.Cancel(); Cancel(ref _pageRequest); Cancel(ref _codeRequest); Cancel(ref _formRequest); _lifetime.Dispose(); };
        // Starts with an unbound account and an empty list; the loading text stays hidden until
        // the first refresh.
        ShowAccount(null);
        RenderOrders();
        _loading.IsVisible = false;
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
    private static Button Button(string text) => new() { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
    private static WrapPanel Buttons(params Control[] controls)
    {
        var panel = new WrapPanel();
        // Right and bottom margins space out buttons when the panel wraps.
        foreach (var control in controls) { control.Margin = new(0, 0, 8, 8); panel.Children.Add(control); }
        return panel;
    }

    /// <summary>
    /// Unix milliseconds in UTC, the same unit as every *Millis field compared against it.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static string Date(long millis) => SR.DateText(DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime());
    /// <summary>
    /// Cancels, disposes and nulls the slot; a null slot is left as it is.
    /// </summary>
    private static void Cancel(ref CancellationTokenSource? source) { source?.Cancel(); source?.Dispose(); source = null; }
    private CancellationTokenSource NewRequest() => CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    private Task<ExternalAccountResult> Call(ExternalAccountRequest request, CancellationToken token) =>
        ExternalEntitlementApi.Instance.AccountAsync(request, token);

    /// <summary>
    /// The list, cursor and revealed code belong to the current session, so the page and code calls
    /// are cancelled and all three dropped before the session changes or reloads.
    /// </summary>
    private void ClearHistory()
    {
        Cancel(ref _pageRequest);
        Cancel(ref _codeRequest);
        _restoreCode = null;
        _codePanel.IsVisible = false;
        _codeText.Text = "";
        _currentOrders = [];
        _cursor = null;
        RenderOrders();
    }

    /// <summary>
    /// Skipped while closed, logging out, or while a verification changes the session, unless the
    /// verification itself calls with reconcileMutation true; loads status, then the first page
    /// with the same token.
    /// </summary>
    private async Task RefreshAsync(bool reconcileMutation = false)
    {
        if (_closed || _loggingOut || (_sessionMutation && !reconcileMutation)) return;
        ClearHistory();
        // The slot is set before the await so a later ClearHistory can cancel this call.
        var request = _pageRequest = NewRequest();
        var token = request.Token;
        _loading.IsVisible = true;
        _error.Text = "";
        try
        {
            var result = await Call(new("status", null, null, null, null, null), token);
            // A reply that arrives after cancellation is dropped here instead of being drawn.
            token.ThrowIfCancellationRequested();
            switch (result)
            {
                case ExternalAccountResult.Success success:
                    ShowAccount(success.Response);
                    break;
                // A failed status shows unbound with the reason, and orders are still requested.
                case ExternalAccountResult.Failure failure:
                    ShowAccount(null);
                    _status.Text = SR.AccountError(failure.Reason);
                    break;
            }
            // A null cursor asks for the first page, which replaces the list.
            await ReceivePageAsync(null, token);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            // A superseded refresh leaves the loading text and slot to the call that replaced it.
            if (ReferenceEquals(_pageRequest, request))
            {
                _loading.IsVisible = false;
                _pageRequest = null;
                request.Dispose();
            }
        }
    }

    private async Task LoadMoreAsync()
    {
        // Refuses while any page call runs, a refresh included, when there is no next page, or
        // while the session is busy.
        if (_pageRequest is not null || _cursor is null || _sessionMutation || _loggingOut) return;
        var request = _pageRequest = NewRequest();
        var token = request.Token;
        _more.IsEnabled = false;
        _loading.IsVisible = true;
        try { await ReceivePageAsync(_cursor, token); }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        finally
        {
            // If a refresh cancelled this call, the more button and loading text are left to that
            // refresh.
            if (ReferenceEquals(_pageRequest, request))
            {
                _pageRequest = null;
                request.Dispose();
                _more.IsEnabled = true;
                _loading.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Callers own the token and its cleanup; this only applies one orders reply to the list.
    /// </summary>
    private async Task ReceivePageAsync(string? cursor, CancellationToken token)
    {
        var result = await Call(new("orders", null, null, null, null, cursor), token);
        token.ThrowIfCancellationRequested();
        switch (result)
        {
            case ExternalAccountResult.Failure failure:
                _error.Text = SR.AccountError(failure.Reason);
                break;
            case ExternalAccountResult.Success success:
                // A next cursor equal to the one just sent would return the same page again, so
                // the reply is rejected and the list kept.
                if (cursor is not null && success.Response.NextCursor == cursor)
                {
                    _error.Text = SR.AccountUnavailable;
                    return;
                }
                // The first page starts from an empty list and later pages merge into the current
                // one; with cursor "c" the reply's orders join the existing ones, and its
                // NextCursor becomes the new cursor.
                _currentOrders = ExternalAccountProtocol.MergeOrders(cursor is null ? [] : _currentOrders, success.Response.Orders);
                _cursor = success.Response.NextCursor;
                _error.Text = "";
                RenderOrders();
                break;
        }
    }

    private void ShowAccount(ExternalAccountResponse? response)
    {
        _account = response;
        // Bound only when Verified is true and the session ends after now; a null response, null
        // expiry or session that ended 1 ms ago all show unbound, hide logout and show recover.
        var bound = response is { Verified: true } && response.SessionExpiresAtMillis > Now;
        _status.Text = bound ? string.Format(SR.AccountBound, response!.Email) : SR.AccountUnbound;
        _session.Text = bound ? string.Format(SR.AccountSession, Date(response!.SessionExpiresAtMillis!.Value)) : "";
        _bind.Content = bound ? SR.AccountBindExisting : SR.AccountBind;
        _recover.IsVisible = !bound;
        _logout.IsVisible = bound;
        // Change is offered only on a bound account whose capabilities allow it.
        _change.IsVisible = bound && ExternalAccountProtocol.CanChangeEmail(response?.Capabilities);
    }

    private void RenderOrders()
    {
        _orders.Children.Clear();
        _empty.IsVisible = _currentOrders.Count == 0;
        _more.IsVisible = _cursor is not null;
        _more.IsEnabled = !_sessionMutation && !_loggingOut;
        foreach (var order in _currentOrders)
        {
            // Refunded and pending come from the status; any other order whose expiry is positive
            // and at or before now shows as expired, else paid, so a paid order that expired 5 ms
            // ago shows expired.
            var status = order.Status switch
            { "refunded" => SR.AccountRefunded, "pending" => SR.AccountPending, _ => order.ExpiresAtMillis is > 0 and var expires && expires <= Now ? SR.AccountExpiredMembership : SR.AccountPaid };
            var panel = new StackPanel { Spacing = 5 };
            panel.Children.Add(new TextBlock { Text = SR.PlanName(order.ProductId), FontWeight = FontWeight.Bold });
            panel.Children.Add(Text(string.Format(SR.AccountDetails, status, order.AmountCny, SR.ChannelName(order.Channel))));
            panel.Children.Add(new SelectableTextBlock { Text = string.Format(SR.AccountOrder, order.OrderNo) });
            panel.Children.Add(Text(string.Format(SR.AccountCreated, Date(order.CreatedAtMillis))));
            // Comparing a null date with 0 yields false, so missing dates are left out.
            if (order.PaidAtMillis > 0) panel.Children.Add(Text(string.Format(SR.AccountPaidAt, Date(order.PaidAtMillis.Value))));
            if (order.ExpiresAtMillis > 0) panel.Children.Add(Text(string.Format(SR.AccountExpiry, Date(order.ExpiresAtMillis.Value))));
            if (order.CanRevealCode)
            {
                var reveal = Button(SR.AccountReveal);
                // The closure keeps this order's number for its own button.
                reveal.Click += async (_, _) => await RevealAsync(order.OrderNo);
                panel.Children.Add(reveal);
            }
            _orders.Children.Add(new Border {
                Child = panel, Padding = new(14), BorderBrush = Brushes.Gray, BorderThickness = new(1), CornerRadius = new(8)});
        }
    }

    /// <summary>
    /// One reveal at a time: a new click cancels the previous call and hides any code already
    /// shown.
    /// </summary>
    private async Task RevealAsync(string orderNo)
    {
        if (_sessionMutation || _loggingOut) return;
        Cancel(ref _codeRequest);
        _restoreCode = null;
        _codePanel.IsVisible = false;
        var request = _codeRequest = NewRequest();
        var token = request.Token;
        try
        {
            var result = await Call(new("order_code", null, null, null, null, null, orderNo), token);
            token.ThrowIfCancellationRequested();
            switch (result)
            {
                case ExternalAccountResult.Failure failure:
                    _error.Text = SR.AccountError(failure.Reason);
                    return;
                case ExternalAccountResult.Success success:
                    // A reply for another order is refused so a code is never shown under the
                    // wrong order number.
                    if (success.Response.OrderNo != orderNo)
                    {
                        _error.Text = SR.AccountUnavailable;
                        return;
                    }
                    _error.Text = "";
                    _restoreCode = success.Response.RestoreCode;
                    _codeText.Text = _restoreCode;
                    _codeOrder.Text = string.Format(SR.AccountOrder, orderNo);
                    _codePanel.IsVisible = true;
                    _codePanel.BringIntoView();
                    break;
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(_codeRequest, request))
            {
                _codeRequest = null;
                request.Dispose();
            }
        }
    }

    /// <summary>
    /// Closes the form and clears the list, then disables the session buttons while logout runs; a
    /// successful reply is shown as the new account state.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (_loggingOut || _sessionMutation) return;
        CloseForm();
        ClearHistory();
        _loggingOut = true;
        _logout.IsEnabled = _bind.IsEnabled = _recover.IsEnabled = _change.IsEnabled = false;
        string? failureText = null;
        try
        {
            switch (await Call(new("logout", null, null, null, null, null), _lifetime.Token))
            {
                case ExternalAccountResult.Failure failure:
                    failureText = SR.AccountError(failure.Reason);
                    break;
                case ExternalAccountResult.Success success:
                    ShowAccount(success.Response);
                    break;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _loggingOut = false;
            _logout.IsEnabled = _bind.IsEnabled = _recover.IsEnabled = _change.IsEnabled = true;
        }
        // No refresh once the window has closed during the await.
        if (!_closed)
        {
            await RefreshAsync();
            // RefreshAsync clears _error when it starts, so the logout failure is written again
            // afterwards.
            if (failureText is not null) _error.Text = failureText;
        }
    }

    /// <summary>
    /// A change form needs the account's change capability; any open form is reset before the new
    /// purpose is applied.
    /// </summary>
    private void OpenForm(string purpose)
    {
        if (_loggingOut || _sessionMutation) return;
        if (purpose is "change" && !ExternalAccountProtocol.CanChangeEmail(_account?.Capabilities))
        {
            _error.Text = SR.AccountChangeUnavailable;
            return;
        }
        CloseForm();
        _purpose = purpose;
        _changeCapabilities = purpose is "change" ? _account?.Capabilities : null;
        _formHelp.Text = purpose switch { "change" => SR.AccountChangeHelp, "recover" => SR.AccountRecoverHelp, _ => SR.AccountBindHelp };
        _email.PlaceholderText = purpose is "change" ? SR.AccountNewEmail : SR.AccountEmail;
        _otp.PlaceholderText = purpose is "change" ? SR.AccountNewOtp : SR.AccountOtp;
        _verify.Content = purpose is "change" ? SR.AccountChangeApply : SR.AccountVerify;
        _form.IsVisible = true;
        UpdateForm();
        _email.Focus();
    }

    /// <summary>
    /// During a verification the pending call is kept and _formBusy stays true, because that call's
    /// finally must still reload the session; otherwise a pending send is cancelled.
    /// </summary>
    private void CloseForm()
    {
        if (!_sessionMutation) Cancel(ref _formRequest);
        _formBusy = _sessionMutation;
        _challenge = null;
        // Zero lets the next form send at once.
        _resendAt = 0;
        _email.Text = _otp.Text = _oldOtp.Text = _formError.Text = "";
        _confirmMerge.IsChecked = false;
        _form.IsVisible = false;
    }

    /// <summary>
    /// Derives every form control from _challenge, _formBusy, _resendAt and the clock; the timer
    /// calls it each second.
    /// </summary>
    private void UpdateForm()
    {
        if (!_form.IsVisible) return;
        var change = _purpose is "change";
        var resend = ExternalAccountProtocol.RemainingSeconds(_resendAt, Now);
        var code = ExternalAccountProtocol.RemainingSeconds(_challenge?.ExpiresAtMillis ?? 0, Now);
        _email.IsEnabled = _challenge is null && !_formBusy;
        // Send is enabled only when no call runs and the resend wait has reached 0.
        _send.IsEnabled = !_formBusy && resend == 0;
        _send.Content = resend > 0 ? string.Format(SR.AccountResendIn, resend) : _challenge is null ? SR.AccountSend : SR.AccountResend;
        _otp.IsVisible = _verify.IsVisible = _challenge is not null;
        _oldOtp.IsVisible = _confirmMerge.IsVisible = change && _challenge is not null;
        _otp.IsEnabled = _oldOtp.IsEnabled = _confirmMerge.IsEnabled = !_formBusy;
        // Verify needs an unexpired code and, for a change, the merge box ticked.
        _verify.IsEnabled = !_formBusy && code > 0 && (!change || _confirmMerge.IsChecked == true);
        _countdown.Text = _challenge is null ? "" : code == 0 ? SR.AccountExpired : change
            ? string.Format(SR.AccountChangeSent, _challenge.OldEmail, _challenge.NewEmail, code)
            : string.Format(SR.AccountSent, code);
    }

    private void FormFailure(ExternalAccountResult.Failure failure)
    {
        _formError.Text = SR.AccountError(failure.Reason);
        // Seconds become milliseconds, and checked throws instead of wrapping on overflow; a
        // 30-second wait at now N gives N + 30000.
        if (failure.RetryAfterSeconds > 0) _resendAt = checked(Now + failure.RetryAfterSeconds * 1000L);
    }

    private async Task SendCodeAsync()
    {
        if (_formBusy) return;
        // A null from EmailInput means the text is not accepted as an email.
        var email = ExternalAccountProtocol.EmailInput(_email.Text ?? "");
        if (email is null)
        {
            _formError.Text = SR.AccountEmailInvalid;
            return;
        }
        var request = _formRequest = NewRequest();
        var token = request.Token;
        _formBusy = true;
        _formError.Text = "";
        UpdateForm();
        try
        {
            // A change sends the email as the new address; bind and recover send it with the
            // purpose.
            var result = await Call(_purpose is "change"
                ? new("request_email_change", null, null, null, null, null, null, email)
                : new("request_email_code", email, _purpose), token);
            token.ThrowIfCancellationRequested();
            switch (result)
            {
                case ExternalAccountResult.Failure failure:
                    FormFailure(failure);
                    break;
                case ExternalAccountResult.Success success:
                    // If the change scope no longer matches what the form opened with, the reply
                    // is refused.
                    if (_purpose is "change" && !ExternalAccountProtocol.MatchesChangeScope(_changeCapabilities, success.Response))
                    {
                        FormFailure(new("email_change_scope_changed", 0));
                        return;
                    }
                    _challenge = success.Response;
                    // The reply's retry time locks Send, and a new code clears the old code fields
                    // and confirmation.
                    _resendAt = checked(Now + _challenge.RetryAfterSeconds!.Value * 1000L);
                    _otp.Text = _oldOtp.Text = "";
                    _confirmMerge.IsChecked = false;
                    // The confirmation names the old email, the brand or app scope, and the new
                    // email.
                    if (_purpose is "change")
                        _confirmMerge.Content = Text(string.Format(
                            SR.AccountChangeConfirm, _challenge.OldEmail, _challenge.OrderScope == "brand" ? SR.AccountScopeBrand : SR.AccountScopeApp, _challenge.NewEmail));
                    break;
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(_formRequest, request))
            {
                _formRequest = null;
                request.Dispose();
                _formBusy = false;
                UpdateForm();
            }
        }
    }

    /// <summary>
    /// Validates the codes, and for a change the confirmation, before starting a call that can
    /// replace the session.
    /// </summary>
    private async Task VerifyAsync()
    {
        if (_formBusy || _challenge is null) return;
        var otp = (_otp.Text ?? "").Trim();
        var oldOtp = (_oldOtp.Text ?? "").Trim();
        var changing = _purpose is "change";
        // Captured before the await, since the cancel button can clear _challenge while the call
        // runs.
        var confirmedScope = _challenge.ScopeId;
        if (!ExternalAccountProtocol.ValidOtp(otp) || (changing && !ExternalAccountProtocol.ValidOtp(oldOtp)))
        {
            _formError.Text = SR.AccountOtpInvalid;
            return;
        }
        if (changing && _confirmMerge.IsChecked != true)
        {
            _formError.Text = SR.AccountChangeConfirmation;
            return;
        }
        var request = _formRequest = NewRequest();
        var token = request.Token;
        _formBusy = true;
        // Blocks refresh, paging, reveal, logout and new forms, and makes CloseForm keep this call
        // alive; the old session's orders are dropped at once.
        _sessionMutation = true;
        ClearHistory();
        SetSessionControls(false);
        _loading.IsVisible = true;
        _formError.Text = "";
        UpdateForm();
        try
        {
            var result = await Call(!changing
                ? new("verify_email_code", null, null, _challenge.ChallengeId, otp)
                : new("confirm_email_change", null, null, null, null, null, null, null,
                    _challenge.ChangeId, oldOtp, otp, _challenge.ScopeId, true), token);
            token.ThrowIfCancellationRequested();
            switch (result)
            {
                case ExternalAccountResult.Failure failure:
                    FormFailure(failure);
                    break;
                case ExternalAccountResult.Success success:
                    var response = success.Response;
                    // A success reply is still refused unless it is verified, its session has not
                    // expired, and for a change the scope matches the one the user confirmed.
                    // Checking Verified against true, and the expiry against now, also rejects a
                    // null value.
                    if (response.Verified != true || !(response.SessionExpiresAtMillis > Now)
                        || changing && response.ScopeId != confirmedScope)
                    {
                        FormFailure(new("unavailable", 0));
                        break;
                    }
                    CloseForm();
                    ShowAccount(response);
                    break;
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            // The refresh runs with reconcile true before the flags clear, so other actions stay
            // blocked until status and orders show the new session.
            if (ReferenceEquals(_formRequest, request)) _formRequest = null;
            request.Dispose();
            if (!_closed)
                await RefreshAsync(true);
            _sessionMutation = false;
            _formBusy = false;
            SetSessionControls(true);
            UpdateForm();
        }
    }

    private void SetSessionControls(bool enabled)
    {
        _bind.IsEnabled = _recover.IsEnabled = _change.IsEnabled = _logout.IsEnabled = enabled;
        _refresh.IsEnabled = _more.IsEnabled = _orders.IsEnabled = enabled;
    }
}
