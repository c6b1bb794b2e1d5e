using Avalonia.Headless.XUnit;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Policy;
using Obvora.Core.Promo;
using Obvora.Core.Storage;
using Obvora.Core.Update;
using ServiceLib.Manager;

namespace Obvora.Tests.Core;

/// <summary>
/// The core library's real calls against the running stand-in backend. They run on the test
/// dispatcher, which the windows of other tests share, as the program has one.
/// </summary>
public class StandInBackendTests(StandInBackend backend)
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [AvaloniaFact]
    public async Task Free_server_refresh_imports_the_backend_servers_and_drops_member_only_ones()
    {
        // A refresh another test's window started may still hold the one-pass gate.
        var result = await FreeNodeService.Instance.RefreshAsync(AppManager.Instance.Config, force: true, Ct);
        for (var i = 0; i < 40 && result.Status == FreeNodeRefreshStatus.Failed; i++)
        {
            await Task.Delay(250, Ct);
            result = await FreeNodeService.Instance.RefreshAsync(AppManager.Instance.Config, force: true, Ct);
        }

        Assert.Equal((FreeNodeRefreshStatus.Imported, 4), (result.Status, result.ImportedCount));
        var profiles = await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [];
        Assert.Equal(["Local VMess", "Local VLESS", "Local Trojan", "Local Shadowsocks"], profiles.Select(p => p.Remarks));
    }

    [AvaloniaFact]
    public async Task Catalog_parses_with_its_plans_channels_and_pay_hosts()
    {
        // Drop a catalog another test may have cached, so this one comes from the backend.
        CoreStore.Instance.Set("external_catalog_cached_at_v1", null);
        var catalog = await ExternalEntitlementApi.Instance.CatalogAsync(Ct);
        Assert.Equal(["sub_monthly", "sub_quarterly", "sub_yearly"], catalog!.Plans.Select(p => p.ProductId));
        Assert.Equal(["alipay", "wxpay"], catalog.Channels);
        Assert.Equal(["https://127.0.0.1:18611"], catalog.PayBases);
    }

    [AvaloniaFact]
    public async Task Redeem_is_refused_and_the_user_stays_unentitled()
    {
        var outcome = await EntitlementCoordinator.Instance.RedeemAsync(AppManager.Instance.Config, "ABCD-EFGH-2345-6789", Ct);

        Assert.Equal(new ExternalRedeemOutcome.Rejected("invalid_code"), outcome);
        Assert.False(await EntitlementCoordinator.Instance.RefreshAsync(AppManager.Instance.Config, Ct));
        Assert.False(EntitlementStore.IsEntitled());
    }

    [AvaloniaFact]
    public async Task Account_binds_an_email_with_the_code_the_backend_printed()
    {
        var api = ExternalEntitlementApi.Instance;
        var status = Assert.IsType<ExternalAccountResult.Success>(await api.AccountAsync(new("status"), Ct));
        Assert.False(status.Response.Verified);

        var sent = Assert.IsType<ExternalAccountResult.Success>(await api.AccountAsync(new("request_email_code", "user@mail.test", "bind"), Ct));
        var wrongCode = backend.CodeFor("user@mail.test") == "000000" ? "111111" : "000000";
        Assert.Equal(new ExternalAccountResult.Failure("email_code_invalid_or_expired"),
            await api.AccountAsync(new("verify_email_code", ChallengeId: sent.Response.ChallengeId, Otp: wrongCode), Ct));
        Assert.Equal("email_rate_limited", Assert.IsType<ExternalAccountResult.Failure>(await api.AccountAsync(new("request_email_code", "user@mail.test", "bind"), Ct)).Reason);

        var verified = Assert.IsType<ExternalAccountResult.Success>(
            await api.AccountAsync(new("verify_email_code", ChallengeId: sent.Response.ChallengeId, Otp: backend.CodeFor("user@mail.test")), Ct));
        Assert.Equal((true, "user@mail.test"), (verified.Response.Verified, verified.Response.Email));
        Assert.True(ExternalAccountProtocol.CanChangeEmail(verified.Response.Capabilities));
        Assert.IsType<ExternalAccountResult.Success>(await api.AccountAsync(new("orders"), Ct));

        var loggedOut = Assert.IsType<ExternalAccountResult.Success>(await api.AccountAsync(new("logout"), Ct));
        Assert.False(loggedOut.Response.Verified);
        Assert.Equal("account_session_required", Assert.IsType<ExternalAccountResult.Failure>(await api.AccountAsync(new("orders"), Ct)).Reason);
    }

    [AvaloniaFact]
    public async Task Policy_promo_and_notice_documents_are_fetched_and_stored()
    {
        await FreeUserPolicyService.Instance.RefreshAsync(force: true, Ct);
        Assert.Equal((3, 1), (FreeUserPolicyService.Instance.Current.FreeServerLimit, FreeUserPolicyService.Instance.Current.FreeSkipFastest));

        Assert.True(await PromoService.Instance.RefreshAsync(force: true, Ct));
        Assert.Equal("Go Premium", Assert.Single(PromoService.Instance.Current(PromoPolicy.PlacementHome, "en")).Title);
        Assert.Contains("connect-card", CoreStore.Instance.Get("promo_document_json"));

        await Obvora.Core.Notices.DesktopNoticeService.Instance.RefreshAsync(Ct);
        Assert.Contains("standin-welcome", CoreStore.Instance.Get("desktop_notices_shown"));
        Assert.Equal(0, await Obvora.Core.Notices.DesktopNoticeService.Instance.RefreshAsync(Ct));
    }

    [AvaloniaFact]
    public async Task An_update_is_offered_and_downloaded_with_a_matching_digest()
    {
        var offer = await DesktopUpdateService.Instance.CheckAsync(AppManager.Instance.Config, manual: true, Ct);

        Assert.Equal(("1.1.0", 10100), (offer!.VersionName, offer.VersionCode));
        var file = await DesktopUpdateService.Instance.DownloadAsync(offer, null, Ct);
        Assert.NotNull(file);
        Assert.Equal(offer.Sha256, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))));
    }
}
