using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace Obvora.Core.Payment;

/// <summary>
/// Takes the system proxy and TUN down while the user pays, since a checkout can stall behind
/// the tunnel, and puts back exactly what it took down.
/// </summary>
public static class PaymentVpnPause
{
    private static bool _proxyTaken;
    private static bool _tunTaken;

    public static bool IsPaused => _proxyTaken || _tunTaken;

    public static Task PauseForPaymentAsync()
    {
        if (IsPaused)
        {
            return Task.CompletedTask;
        }
        var status = StatusBarViewModel.Instance;
        _proxyTaken = status.SystemProxySelected == 1;
        _tunTaken = status.EnableTun;
        if (_proxyTaken)
        {
            status.SystemProxySelected = 0;
        }
        if (_tunTaken)
        {
            status.EnableTun = false;
        }
        if (IsPaused)
        {
            Logging.SaveLog("Obvora: tunnel paused for payment");
        }
        return Task.CompletedTask;
    }

    public static Task ResumeIfPausedAsync()
    {
        if (!IsPaused)
        {
            return Task.CompletedTask;
        }
        var status = StatusBarViewModel.Instance;
        if (_tunTaken)
        {
            status.EnableTun = true;
        }
        if (_proxyTaken)
        {
            status.SystemProxySelected = 1;
        }
        _proxyTaken = _tunTaken = false;
        Logging.SaveLog("Obvora: tunnel resumed after payment");
        return Task.CompletedTask;
    }
}
