/*
 * Supplies the desktop UI text, working out the active language anew on every property read. Lang
 * takes the configured UI language, or the OS UI culture when that is empty, and reduces it to one
 * of zh-Hans, zh-Hant, en or a code from ExtraLanguages. T then returns the matching inline string
 * for the first three, or uses the English text as a key into a per-language JSON table that
 * ExtraTable loads once and caches. The lookup helpers at the end turn server error codes, product
 * ids and channel ids into text through the same properties or T calls. Unknown ids fall back to a
 * generic message or to the raw id.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using ServiceLib.Manager;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Desktop UI text. Simplified and traditional Chinese and English are built
/// in; a few further languages come from embedded sr.&lt;language&gt;.json
/// tables, and every other language falls back to English.
/// </summary>
public static class SR
{
    /// <summary>
    /// Reduces a culture name to one of the keys T switches on. For example, "zh-TW", "zh-HK" and
    /// "zh-Hant-CN" give zh-Hant; "zh-CN" and "zh-SG" give zh-Hans; "fr-CA" gives fr; and "de-DE"
    /// gives en. It is evaluated on every call, so a change to the configured language shows up in
    /// any text read after the change.
    /// </summary>
    private static string Lang
    {
        get
        {
            // The null-conditional chain yields null when the config or its UI section is not
            // there yet, and an empty setting is treated the same way. Both cases drop through to
            // the OS culture.
            var l = AppManager.Instance.Config?.UiItem?.CurrentLanguage;
            if (string.IsNullOrEmpty(l))
            {
                // The invariant culture has an empty Name. The zh test and every prefix test then
                // fail, so the result is en.
                l = CultureInfo.CurrentUICulture.Name;
            }

            // The comparison ignores case, so "ZH-tw" is handled the same as "zh-TW". The Contains
            // checks below ignore case as well.
            if (l.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                // A tag counts as traditional if it names the Hant script or the TW or HK region
                // anywhere in it. Every other zh tag, including a bare "zh", gives zh-Hans.
                return l.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("TW", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("HK", StringComparison.OrdinalIgnoreCase)
                       ? "zh-Hant"
                       : "zh-Hans";
            }

            // Matching is by prefix in array order, and the first hit wins. The result is the bare
            // code, such as "ru" for "ru-RU", which is also the key ExtraTable loads.
            return ExtraLanguages.FirstOrDefault(x => l.StartsWith(x, StringComparison.OrdinalIgnoreCase)) ?? "en";
        }
    }

    /// <summary>Languages that ship inside the client besides zh and en.</summary>
    internal static readonly string[] ExtraLanguages = ["fa", "fr", "ru", "hu", "id", "az"];

    /// <summary>
    /// Holds one parsed table per language code for the life of the process. A missing or
    /// unreadable resource is stored as an empty table as well, so it is not looked up again and
    /// that language shows English everywhere.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Extra = new();

    /// <summary>
    /// Returns the translation table for a code from ExtraLanguages. Keys are the English texts
    /// passed to T and values are the translations. The table is built on first use from the
    /// assembly resource named "sr.&lt;code&gt;.json", for example "sr.fr.json".
    /// </summary>
    internal static Dictionary<string, string> ExtraTable(string language)
    {
        // GetOrAdd may run the factory more than once when threads race, but only one result is
        // kept. The lambda is static, so it captures nothing and works only from the code it is
        // given.
        return Extra.GetOrAdd(language, static l =>
        {
            try
            {
                // GetManifestResourceStream returns null when no resource has that exact name. A
                // mistyped resource name therefore leads to the empty table instead of an
                // exception.
                using var stream = typeof(SR).Assembly.GetManifestResourceStream($"sr.{l}.json");
                // Deserialize returns null for a JSON document that is just null. The ?? turns
                // that into an empty table, so callers never get null.
                return stream != null
                           ? JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? []
                           : [];
            }
            catch
            {
                // Malformed JSON, or JSON that is not a flat string-to-string object, ends up
                // here. The language then quietly falls back to English rather than breaking every
                // UI read.
                return [];
            }
        });
    }

    /// <summary>
    /// Chooses among the three inline texts by language. For an extra language, the English
    /// argument is also the lookup key, so editing any English string here leaves every JSON table
    /// without a translation for it until their keys are edited too. For example, with Lang "ru",
    /// T("连接", "連接", "Connect") returns the table's value for "Connect" if it is present and
    /// non-empty, and "Connect" otherwise.
    /// </summary>
    private static string T(string hans, string hant, string en)
    {
        // Lang is read once per call, so the switch and the table lookup both work from the same
        // language.
        var l = Lang;
        return l switch
        {
            "zh-Hans" => hans,
            "zh-Hant" => hant,
            "en" => en,
            // Extra locales ship their own strings; any key they do not
            // cover falls back to English.
            _ => ExtraTable(l).TryGetValue(en, out var v) && v.Length > 0 ? v : en,
        };
    }

    /// <summary>
    /// Any Chinese language gets year, month and day with unit characters and no zero padding.
    /// Everyone else, the extra languages included, gets yyyy-MM-dd. InvariantCulture keeps
    /// Gregorian digits whatever the thread culture is. The date is the one held in the value's own
    /// offset; nothing here converts it to local time.
    /// </summary>
    public static string DateText(DateTimeOffset date)
    {
        return date.ToString(Lang.StartsWith("zh") ? "yyyy年M月d日" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // ---- navigation / chrome ----
    public static string Home => T("首页", "首頁", "Home");
    /// <summary>
    /// Not routed through T, so the text is the same in every language and has no table entry.
    /// </summary>
    public static string AppMenu => "Obvora";
    /// <summary>
    /// Like every T-backed property, this is recomputed on each read. A view that reads it once
    /// keeps the text of the language that was active at that moment.
    /// </summary>
    public static string Connect => T("连接", "連接", "Connect");
    public static string Disconnect => T("断开", "斷開", "Disconnect");
    public static string Connected => T("已连接", "已連接", "Connected");
    public static string Disconnected => T("未连接", "未連接", "Not connected");

    /// <summary>
    /// The Chinese and English texts are written separately rather than derived from each other.
    /// Any change to the meaning has to be made in all three arguments and in each JSON table's
    /// key.
    /// </summary>
    public static string ConnectFailed =>
        T("核心没有启动成功,未开启系统代理。请换一个节点再试", "核心沒有啟動成功,未開啟系統代理。請換一個節點再試", "The core did not start, so the system proxy was left off. Try another server");

    public static string MembershipEndedDisconnected =>
        T("会员已到期,且没有可用的免费节点,已断开连接", "會員已到期,且沒有可用的免費節點,已斷開連線",
            "The membership has ended and no free server is available; disconnected");

    public static string Disconnecting => T("断开中…", "斷開中…", "Disconnecting…");
    public static string Connecting => T("连接中…", "連接中…", "Connecting…");
    public static string CurrentServer => T("当前节点", "當前節點", "Current server");
    public static string NoServer => T("尚未选择节点", "尚未選擇節點", "No server selected");
    public static string ChangeServer => T("切换节点", "切換節點", "Change server");

    // ---- free-server refresh ----
    public static string FreeServers => T("免费节点", "免費節點", "Free servers");
    /// <summary>
    /// When both Chinese forms are identical, the same text is still passed twice, because T takes
    /// exactly three texts.
    /// </summary>
    public static string Refresh => T("刷新", "刷新", "Refresh");
    public static string RefreshFreeServers => T("刷新免费节点", "刷新免費節點", "Refresh free servers");
    public static string Refreshing => T("正在获取节点…", "正在獲取節點…", "Fetching servers…");
    public static string RefreshFailed => T("获取节点失败,请稍后重试", "獲取節點失敗,請稍後重試", "Could not fetch servers, please try again later");
    /// <summary>
    /// {0} is a composite-format placeholder that the caller fills with the server count. Literal
    /// braces added to any text here would need doubling if that text is formatted.
    /// </summary>
    public static string RefreshDone => T("已更新 {0} 个节点", "已更新 {0} 個節點", "{0} servers updated");
    /// <summary>
    /// {0} is the usable count and {1} is the members-only count; every language keeps that
    /// argument order.
    /// </summary>
    public static string ServerCountWithPremium => T("{0} 个可用,另有 {1} 个会员专属", "{0} 個可用,另有 {1} 個會員專屬", "{0} available, {1} more for members");
    public static string ServerCount => T("{0} 个节点可用", "{0} 個節點可用", "{0} servers available");
    public static string ModeSystemProxy => T("系统代理", "系統代理", "System proxy");
    public static string ModeTun => T("TUN 模式(全局)", "TUN 模式(全局)", "TUN mode (global)");

    // ---- membership ----
    public static string Premium => T("会员", "會員", "Premium");
    /// <summary>
    /// The brand name appears literally in every language, so extra-language tables keyed by this
    /// English text have to repeat it.
    /// </summary>
    public static string PremiumTitle => T("Obvora 会员", "Obvora 會員", "Obvora Premium");
    /// <summary>
    /// {0} is inserted exactly as given. A date formatted with DateText matches the active
    /// language's date style.
    /// </summary>
    public static string MemberUntil => T("会员有效期至 {0}", "會員有效期至 {0}", "Member until {0}");
    public static string NotMember => T("尚未开通会员", "尚未開通會員", "Not a member yet");

    public static string PremiumPitch => T(
        "无需注册登录,一个会员手机、电脑都能用。开通后解锁全部高速会员节点。",
        "無需註冊登入,一個會員手機、電腦都能用。開通後解鎖全部高速會員節點。",
        "No account needed. One membership works on your phone and your computer. Unlock all premium servers.");

    public static string RedeemCode => T("兑换码", "兌換碼", "Redeem code");
    /// <summary>
    /// The sample code is four groups of four characters, which matches the stated length of 16
    /// once the dashes are left out. It appears unchanged in all three texts.
    /// </summary>
    public static string RedeemHint => T(
        "输入 16 位兑换码,例如 ABCD-EFGH-JKLM-NPQR",
        "輸入 16 位兌換碼,例如 ABCD-EFGH-JKLM-NPQR",
        "Enter your 16-character code, e.g. ABCD-EFGH-JKLM-NPQR");

    public static string Redeem => T("兑换", "兌換", "Redeem");
    public static string RedeemSuccess => T("兑换成功,会员已开通", "兌換成功,會員已開通", "Code accepted, membership activated");
    public static string RedeemUnreachable => T("无法连接服务器,请检查网络后重试", "無法連接伺服器,請檢查網路後重試", "Cannot reach the server, check your connection and try again");

    // ---- purchase ----
    public static string BuyTitle => T("购买会员", "購買會員", "Buy membership");
    public static string PayChannel => T("支付方式", "支付方式", "Payment method");
    public static string Alipay => T("支付宝", "支付寶", "Alipay");
    public static string Wxpay => T("微信支付", "微信支付", "WeChat Pay");
    public static string PlanMonthly => T("月付", "月付", "Monthly");
    public static string PlanQuarterly => T("季付", "季付", "Quarterly");
    public static string PlanYearly => T("年付", "年付", "Yearly");
    public static string PlanDays => T("{0} 天", "{0} 天", "{0} days");
    /// <summary>
    /// The currency sign is fixed in every language. {0} should therefore be a bare amount, such as
    /// 18, giving "Pay ¥18".
    /// </summary>
    public static string PayNow => T("¥{0} 立即支付", "¥{0} 立即支付", "Pay ¥{0}");
    /// <summary>
    /// {0} is the order identifier shown to the user; it is placed differently in the Chinese and
    /// English sentences.
    /// </summary>
    public static string OrderWaiting => T(
        "已在浏览器打开支付页面,完成支付后这里会自动开通(订单 {0})",
        "已在瀏覽器開啟支付頁面,完成支付後這裡會自動開通(訂單 {0})",
        "The payment page opened in your browser. Membership activates here automatically after payment (order {0})");

    public static string OrderPaid => T(
        "支付成功!请务必保存你的兑换码,换机时凭它恢复会员:",
        "支付成功!請務必保存你的兌換碼,換機時憑它恢復會員:",
        "Payment received! Save your restore code, it restores your membership on a new device:");

    public static string OrderFailed => T("订单失败:{0}", "訂單失敗:{0}", "Order failed: {0}");
    public static string OrderRefunded => T("该订单已退款,会员状态已更新", "該訂單已退款,會員狀態已更新", "This order was refunded. Membership status has been updated.");
    /// <summary>
    /// {0} is a number of minutes, and the sentence supplies the unit.
    /// </summary>
    public static string OrderRateLimited => T("下单太频繁,请 {0} 分钟后再试;已下的订单仍可在浏览器里继续支付", "下單太頻繁,請 {0} 分鐘後再試;已下的訂單仍可在瀏覽器裡繼續支付", "Too many orders in a short time. Try again in {0} minutes; an order already placed can still be paid in the browser");
    public static string PayPausedHint => T("支付期间已暂时断开连接,付款完成或离开本页后会自动重连", "支付期間已暫時斷開連線,付款完成或離開本頁後會自動重連", "The connection is paused while you pay and comes back once the payment is done or you leave this page");
    public static string OrderTimeout => T("支付等待超时。如已付款,稍后重新打开本页面即可自动开通。", "支付等待逾時。如已付款,稍後重新開啟本頁面即可自動開通。", "Timed out waiting for payment. If you paid, reopen this page later and it will activate automatically.");
    public static string CatalogUnavailable => T("暂时无法获取价格,请稍后再试", "暫時無法獲取價格,請稍後再試", "Prices are unavailable right now, please try again later");

    // ---- restore ----
    public static string MyCodes => T("我的兑换码", "我的兌換碼", "My codes");
    public static string MyCodesEmpty => T("这台电脑上还没有购买或兑换记录", "這台電腦上還沒有購買或兌換記錄", "Nothing bought or redeemed on this computer yet");
    public static string RedeemedHere => T("在这台电脑上兑换 · {0}", "在這台電腦上兌換 · {0}", "Redeemed on this computer · {0}");
    public static string CopyCode => T("复制", "複製", "Copy");
    public static string Copied => T("已复制", "已複製", "Copied");
    public static string Close => T("关闭", "關閉", "Close");
    /// <summary>
    /// The contact address is written into all three texts. A table for an extra language must
    /// match this whole English sentence, address included, to take effect.
    /// </summary>
    public static string RecoveryHint => T(
        "丢失兑换码?邮件 support@vpnhelpdesk.example 并附上订单号。",
        "遺失兌換碼?郵件 support@vpnhelpdesk.example 並附上訂單號。",
        "Lost your code? Email support@vpnhelpdesk.example with your order number.");

    // ---- members-only servers ----
    public static string PremiumRequired => T("这是会员节点,开通会员后即可使用", "這是會員節點,開通會員後即可使用", "This is a premium server. Activate a membership to use it");
    public static string ProtectedNoDetails => T("会员节点不支持查看、编辑或分享", "會員節點不支援查看、編輯或分享", "Premium servers cannot be viewed, edited or shared");
    public static string PremiumTagTip => T("会员专属线路:独立服务器,开通会员后可用", "會員專屬線路:獨立伺服器,開通會員後可用", "Dedicated server for members");
    /// <summary>
    /// FastLockedTag and BeyondQuotaTag have the same text in every inline language. They are kept
    /// as separate properties so each can change on its own. In the JSON tables, however, they
    /// share one "Members" key and so get one translation.
    /// </summary>
    public static string FastLockedTag => T("会员可用", "會員可用", "Members");
    public static string FastLockedTagTip => T("这条免费线路当前最快,会员优先使用;开通会员后可用", "這條免費線路目前最快,會員優先使用;開通會員後可用", "One of the fastest free servers right now, kept for members");
    /// <summary>
    /// Because the English is identical to FastLockedTag, an extra-language table cannot give this
    /// tag different wording unless the English here is made different.
    /// </summary>
    public static string BeyondQuotaTag => T("会员可用", "會員可用", "Members");
    public static string BeyondQuotaTagTip => T("免费线路有数量配额,这条在配额之外;开通会员后全部可用", "免費線路有數量配額,這條在配額之外;開通會員後全部可用", "Free servers come with a quota; this one is beyond it, available to members");
    public static string TeaserTitle => T("会员专属线路", "會員專屬線路", "Dedicated servers for members");
    public static string TeaserText => T("独立服务器,不与免费节点共享,更快更稳;开通会员后自动出现在这里,另外免费节点也全部可用", "獨立伺服器,不與免費節點共享,更快更穩;開通會員後自動出現在這裡,另外免費節點也全部可用", "Their own servers, not shared with the free ones: faster and steadier. They appear here once you are a member, and every free server opens up too");
    /// <summary>
    /// Same Chinese as Premium but different English, so the two resolve to different JSON keys for
    /// the extra languages.
    /// </summary>
    public static string LockTag => T("会员", "會員", "PRO");

    // ---- membership verification ----
    public static string Verifying => T("正在验证会员状态…", "正在驗證會員狀態…", "Checking membership…");
    public static string RefreshStatus => T("刷新状态", "刷新狀態", "Refresh status");
    /// <summary>
    /// {0} is a day count that the caller computes; the text does not round or pluralise it.
    /// </summary>
    public static string RemainingDays => T("剩余 {0} 天", "剩餘 {0} 天", "{0} days left");

    // ---- update ----
    public static string UpdateAvailable => T("发现新版本 {0}", "發現新版本 {0}", "Version {0} is available");
    /// <summary>
    /// {0} is the version text, shown as given.
    /// </summary>
    public static string UpdateReady => T("新版本 {0} 已下载,重启即可更新", "新版本 {0} 已下載,重新啟動即可更新", "Version {0} is downloaded: restart to update");

    public static string UpdateDownloadingInBackground => T(
        "正在后台下载新版本 {0},下载完成后首页会提示",
        "正在背景下載新版本 {0},下載完成後首頁會提示",
        "Version {0} is downloading in the background; the home page will say when it is ready");

    /// <summary>
    /// {0} is the version text. It is separate from ForcedUpdateText, which has no {0} slot.
    /// </summary>
    public static string ForcedUpdateTitle => T("需要更新到 {0}", "需要更新到 {0}", "Update to {0} required");

    /// <summary>
    /// Only placeholder {1}, the countdown in seconds, appears in this text. A caller formatting it
    /// must therefore pass at least two arguments, or string.Format throws FormatException.
    /// </summary>
    public static string ForcedUpdateText => T(
        "这个版本必须安装才能继续使用。新版本已下载完成,{1} 秒后自动重启并更新。",
        "這個版本必須安裝才能繼續使用。新版本已下載完成,{1} 秒後自動重新啟動並更新。",
        "This version must be installed to keep using the app. It is already downloaded; the app restarts and updates in {1} seconds.");

    // ---- free session ----
    public static string FreeTimeLeft => T("免费剩余 {0}", "免費剩餘 {0}", "Free time left {0}");

    /// <summary>
    /// {0} is the session length in minutes.
    /// </summary>
    public static string FreeSessionEnded => T(
        "免费线路单次可用 {0} 分钟,已断开;开通会员不限时",
        "免費線路單次可用 {0} 分鐘,已斷開;開通會員不限時",
        "A free session lasts {0} minutes and has ended; members have no limit");

    /// <summary>
    /// The \n\n splits the message into two paragraphs. A JSON key for this text must contain the
    /// same newlines for an extra-language match to be found.
    /// </summary>
    public static string LockedServerExplain => T(
        "这是当前测速最快的几条线路,我们把它们留给了会员。\n\n你现在的免费线路不受影响,随时可用。开通会员后,全部线路和专属线路都向你开放,连接更快更稳,也不再有等待和广告。",
        "這是目前測速最快的幾條線路,我們把它們留給了會員。\n\n你現在的免費線路不受影響,隨時可用。開通會員後,全部線路和專屬線路都向你開放,連線更快更穩,也不再有等待和廣告。",
        "This is one of the fastest servers right now, and we keep those for members.\n\nYour free servers are not affected and stay available. As a member you get every server plus the dedicated ones: faster, steadier, and no waiting or ads.");

    public static string LockedServerYes => T("了解会员", "了解會員", "See Premium");
    public static string LockedServerNo => T("先不用", "先不用", "Not now");
    public static string GoPremium => T("开通会员", "開通會員", "Go Premium");
    public static string PremiumBarText => T("开通会员:无广告 · 专属线路 · 更快更稳", "開通會員:無廣告 · 專屬線路 · 更快更穩", "Go Premium: no ads · dedicated servers · faster and steadier");
    public static string UpdateNow => T("重启更新", "重新啟動更新", "Restart to update");
    /// <summary>
    /// The percent sign follows the placeholder, so passing 42 gives "Downloading 42%".
    /// </summary>
    public static string Downloading => T("正在下载 {0}%", "正在下載 {0}%", "Downloading {0}%");
    public static string UpdateFromPage => T("已打开下载页,请下载新版安装包覆盖安装", "已開啟下載頁,請下載新版安裝包覆蓋安裝", "The download page is open: install the new package over this one");
    public static string UpdaterUnavailable => T("更新程序无法启动,已打开下载页,请下载新版安装包覆盖安装", "更新程式無法啟動,已開啟下載頁,請下載新版安裝包覆蓋安裝", "The updater could not start; the download page is open, install the new package over this one");
    public static string UpdateFailed => T("更新下载失败,请稍后重试", "更新下載失敗,請稍後重試", "The update could not be downloaded, please try again later");
    public static string NoUpdate => T("已是最新版本", "已是最新版本", "You are on the latest version");

    // ---- settings ----
    public static string CheckUpdate => T("检查应用更新", "檢查應用更新", "Check for app updates");
    public static string UpdateCore => T("更新核心与规则", "更新核心與規則", "Update core and rules");
    public static string Servers => T("节点", "節點", "Servers");
    public static string Settings => T("设置", "設置", "Settings");
    public static string SectionConnection => T("连接", "連接", "Connection");
    public static string SectionGeneral => T("通用", "通用", "General");
    public static string SectionAdvanced => T("高级", "進階", "Advanced");

    /// <summary>
    /// Same English as ModeSystemProxy, so the two share one key in the extra-language tables.
    /// </summary>
    public static string SystemProxyOn => T("系统代理", "系統代理", "System proxy");
    public static string SystemProxyOnDesc => T("浏览器与常见应用走代理;关闭后仅本地端口可用", "瀏覽器與常見應用走代理;關閉後僅本地連接埠可用", "Browsers and most apps go through the proxy; off leaves only the local port");
    public static string TunDesc => T("全局接管所有流量(需要管理员权限)", "全局接管所有流量(需要管理員權限)", "Routes all traffic (needs administrator rights)");
    public static string Routing => T("分流规则", "分流規則", "Routing");
    public static string RoutingDesc => T("决定哪些流量直连、哪些走代理", "決定哪些流量直連、哪些走代理", "Which traffic goes direct and which through the proxy");
    public static string AutoRun => T("开机启动", "開機啟動", "Start at login");
    public static string AutoRunDesc => T("系统启动时在后台运行 Obvora", "系統啟動時在背景執行 Obvora", "Run Obvora in the background after sign-in");
    public static string HideToTray => T("关闭窗口时最小化到托盘", "關閉視窗時最小化到工作列", "Minimize to tray on close");
    public static string HideToTrayDesc => T("点关闭不退出,从托盘图标恢复", "點關閉不退出,從工作列圖示恢復", "Closing keeps the app running in the tray");
    public static string Language => T("语言", "語言", "Language");
    /// <summary>
    /// Only describes the need to restart. T itself re-reads the language on each call, but text
    /// already placed on screen stays until it is read again.
    /// </summary>
    public static string LanguageDesc => T("更改后重启生效", "更改後重啟生效", "Takes effect after restart");
    public static string Appearance => T("外观", "外觀", "Appearance");
    public static string AppearanceDesc => T("跟随系统 / 浅色 / 深色", "跟隨系統 / 淺色 / 深色", "Follow system / light / dark");
    public static string FontSize => T("字号", "字號", "Font size");
    public static string LocalPort => T("本地代理端口", "本地代理連接埠", "Local proxy port");
    public static string LocalPortDesc => T("SOCKS 与 HTTP 混合端口,供其他软件手动配置;在高级设置里修改", "SOCKS 與 HTTP 混合連接埠;在進階設置裡修改", "Mixed SOCKS/HTTP port for other apps; change it in advanced settings");
    public static string CoreAndRules => T("核心与规则", "核心與規則", "Core and rules");
    public static string CoreAndRulesDesc => T("Xray-core 与 geoip / geosite 数据", "Xray-core 與 geoip / geosite 資料", "Xray-core and the geoip / geosite data");
    public static string AdvancedSettings => T("高级设置(全部选项)", "進階設置(全部選項)", "Advanced settings (all options)");
    public static string AdvancedSettingsDesc => T("路由、DNS、订阅、完整配置模板等,面向熟悉 Xray 的用户", "路由、DNS、訂閱、完整配置範本等,面向熟悉 Xray 的使用者", "Routing, DNS, subscriptions, full config template — for users who know Xray");
    public static string OptionSetting => T("选项设置", "選項設置", "Options");
    public static string RoutingSetting => T("路由设置", "路由設置", "Routing rules");
    public static string DnsSetting => T("DNS 设置", "DNS 設置", "DNS");
    public static string SubSetting => T("订阅管理", "訂閱管理", "Subscriptions");
    public static string FullTemplate => T("完整配置模板", "完整配置範本", "Full config template");
    public static string Hotkeys => T("快捷键", "快捷鍵", "Hotkeys");
    public static string Backup => T("备份与恢复", "備份與還原", "Backup and restore");
    public static string OpenFolder => T("打开配置目录", "開啟設定目錄", "Open config folder");
    public static string ClearStats => T("清除流量统计", "清除流量統計", "Clear traffic statistics");
    public static string ImportClipboard => T("从剪贴板导入节点", "從剪貼簿匯入節點", "Import servers from clipboard");
    public static string AddNode => T("添加节点", "新增節點", "Add server");
    public static string PasteNodeLinks => T("粘贴节点链接", "貼上節點連結", "Paste server links");
    public static string ManualNode => T("手动填写", "手動填寫", "Enter manually");
    public static string NodeLinksHint => T("支持单个或多个节点链接，每行一个。", "支援單個或多個節點連結，每行一個。", "Add one or more server links, one per line.");
    public static string NodeLinksPlaceholder => T("在这里粘贴节点链接…", "在這裡貼上節點連結…", "Paste server links here…");
    public static string PasteClipboard => T("粘贴剪贴板内容", "貼上剪貼簿內容", "Paste from clipboard");
    public static string AddNodeLinks => T("添加链接中的节点", "新增連結中的節點", "Add servers from links");
    public static string ManualNodeHint => T("选择协议后，填写节点地址、端口和认证信息。", "選擇協議後，填寫節點位址、連接埠和認證資訊。", "Choose a protocol, then enter the server address, port and credentials.");
    public static string NodeProtocol => T("协议类型", "協議類型", "Protocol");
    public static string NodeLinkRequired => T("请先粘贴至少一个节点链接。", "請先貼上至少一個節點連結。", "Paste at least one server link.");
    /// <summary>
    /// {0} is a line number supplied by the caller; nothing here adjusts it.
    /// </summary>
    public static string InvalidNodeLinkLine => T("第 {0} 行不是有效的节点链接，请检查后重试。", "第 {0} 行不是有效的節點連結，請檢查後再試。", "Line {0} is not a valid server link. Check it and try again.");
    public static string NodeLinksImported => T("已添加 {0} 个节点", "已新增 {0} 個節點", "Added {0} servers");
    /// <summary>
    /// {0} is the number of servers added and {1} the number that could not be saved, in that order
    /// in every language.
    /// </summary>
    public static string NodeLinksPartlyImported => T("已添加 {0} 个节点，另有 {1} 个节点未能保存", "已新增 {0} 個節點，另有 {1} 個節點未能儲存", "Added {0} servers; {1} could not be saved");
    public static string ScanScreen => T("扫描屏幕二维码", "掃描螢幕 QR 碼", "Scan QR code on screen");
    public static string Presets => T("区域预设", "區域預設", "Regional presets");
    public static string PresetDefault => T("默认", "預設", "Default");
    public static string RestartToApply => T("已保存,重启应用后生效。现在重启吗?", "已儲存,重新啟動應用程式後生效。現在重新啟動嗎?", "Saved. The change takes effect after a restart. Restart now?");

    /// <summary>
    /// Repeats RestartToApply and adds a second line after \n about the dropped connection, so any
    /// change to one text should be mirrored in the other.
    /// </summary>
    public static string RestartToApplyConnected => T(
        "已保存,重启应用后生效。现在重启吗?\n重启会断开当前连接,重启后请重新连接。",
        "已儲存,重新啟動應用程式後生效。現在重新啟動嗎?\n重新啟動會中斷目前連線,之後請重新連線。",
        "Saved. The change takes effect after a restart. Restart now?\nThe current connection will be dropped; connect again afterwards.");

    public static string RebootAdmin => T("以管理员身份重启", "以系統管理員身分重新啟動", "Restart as administrator");
    public static string Logs => T("运行日志", "執行日誌", "Logs");
    /// <summary>
    /// {0} is the app version text.
    /// </summary>
    public static string About => T(
        "Obvora {0} · 基于 v2rayN 与 Xray-core(GPL-3.0)",
        "Obvora {0} · 基於 v2rayN 與 Xray-core(GPL-3.0)",
        "Obvora {0} · based on v2rayN and Xray-core (GPL-3.0)");

    public static string TrafficAnalysis => T("用量分析", "用量分析", "Usage");
    public static string TrafficMemberPitch => T("实时网速 · 流量统计", "即時網速 · 流量統計", "Live speed · usage");
    public static string TrafficMemberHint => T("会员专属 · 含每日用量与网速分析图", "會員專屬 · 含每日用量與網速分析圖", "Premium only · daily usage and speed charts");
    /// <summary>
    /// {0} is today's usage and {1} the running total; both are inserted as ready-made text.
    /// </summary>
    public static string TodayAndTotal => T("今日 {0} · 累计 {1}", "今日 {0} · 累計 {1}", "Today {0} · total {1}");
    public static string LiveSpeed => T("实时网速", "即時網速", "Live speed");
    /// <summary>
    /// The three slots are the total, then download, then upload.
    /// </summary>
    public static string TodayUsage => T("今日 {0}(下载 {1} · 上传 {2})", "今日 {0}(下載 {1} · 上傳 {2})", "Today {0} (down {1} · up {2})");
    /// <summary>
    /// The 90-day window is literal text and not a parameter, so any change to the window has to be
    /// made here in all three languages.
    /// </summary>
    public static string TotalUsage => T("最近 90 天累计 {0}", "最近 90 天累計 {0}", "Last 90 days {0}");
    /// <summary>
    /// The one-hour span is fixed in the text, as the 30-day span in the next property is.
    /// </summary>
    public static string SpeedLastHour => T("最近 1 小时网速", "最近 1 小時網速", "Speed, last hour");
    public static string TrafficLast30Days => T("最近 30 天流量", "最近 30 天流量", "Traffic, last 30 days");
    public static string Download => T("下载", "下載", "Download");
    public static string Upload => T("上传", "上傳", "Upload");
    public static string Traffic => T("流量", "流量", "Traffic");

    public static string Proxy => T("代理", "代理", "Proxy");

    public static string Direct => T("直连", "直連", "Direct");
    public static string SpeedTest => T("测速", "測速", "Test");
    public static string ConnectionMode => T("连接模式", "連接模式", "Connection mode");
    public static string ModeDescProxy => T("浏览器与常见应用走代理", "瀏覽器與常見應用走代理", "Browsers and most apps use the proxy");
    public static string ModeDescTun => T("TUN 全局:所有流量都走代理", "TUN 全局:所有流量都走代理", "TUN: all traffic goes through the proxy");
    public static string DisconnectHint => T("点击断开", "點擊斷開", "Click to disconnect");
    public static string ConnectHint => T("点击连接", "點擊連接", "Click to connect");
    /// <summary>
    /// Same Chinese as HeroBadge, but the English differs, so the two have different keys in the
    /// extra-language tables.
    /// </summary>
    public static string BestValue => T("年卡最划算", "年卡最划算", "Best value");
    public static string SelectPlan => T("请选择套餐", "請選擇套餐", "Choose a plan");
    public static string MyMembership => T("我的会员", "我的會員", "My membership");

    /// <summary>
    /// The once-per-7-days rule stated here is also spelled out in ErrorText's
    /// code_transfer_cooldown text; both carry the number as literal text.
    /// </summary>
    public static string TransferHint => T(
        "兑换码已绑定这台电脑;换电脑时在新电脑上重新输入同一个兑换码即可转移(7 天内只能转移一次)。",
        "兌換碼已綁定這台電腦;換電腦時在新電腦上重新輸入同一個兌換碼即可轉移(7 天內只能轉移一次)。",
        "The code is bound to this computer; enter it again on a new one to move it (once per 7 days).");

    public static string PayHint => T(
        "支付页面在浏览器打开,完成后这里自动开通并显示你的兑换码,请妥善保存。",
        "支付頁面在瀏覽器開啟,完成後這裡自動開通並顯示你的兌換碼,請妥善保存。",
        "Payment opens in your browser; afterwards membership activates here and your restore code is shown — keep it safe.");

    public static string BenefitNodes => T("专属高级节点", "專屬高級節點", "Premium servers");
    public static string BenefitCode => T("手机、电脑通用", "手機、電腦通用", "Phone and computer");
    public static string BenefitFilter => T("国家筛选", "國家篩選", "Country filter");
    public static string BenefitSwitch => T("连接失败自动切换", "連接失敗自動切換", "Auto-switch on failure");
    public static string BenefitGlobal => T("全球服务器访问", "全球伺服器存取", "Servers worldwide");
    public static string BenefitSecure => T("安全浏览", "安全瀏覽", "Secure browsing");
    public static string NoAccount => T("无需注册登录", "無需註冊登入", "No account needed");
    public static string PremiumSubtitle => T("专属节点 · 全部功能 · 手机电脑通用", "專屬節點 · 全部功能 · 手機電腦通用", "Premium servers · all features · phone and computer");

    // ---- free-server refresh frequency ----
    public static string FreeFrequency => T("免费节点更新频率", "免費節點更新頻率", "Free servers update frequency");

    /// <summary>
    /// The corner brackets quote the RefreshFreeServers label in Chinese. If that label changes,
    /// the quoted name here has to be changed to match.
    /// </summary>
    public static string FreeFrequencyDesc => T(
        "启动时是否自动重新拉取免费节点;手动模式只在点「刷新免费节点」时更新",
        "啟動時是否自動重新拉取免費節點;手動模式只在點「刷新免費節點」時更新",
        "Whether the free list is re-fetched at launch; manual only updates when you press refresh");

    /// <summary>
    /// Together with the next two properties, these are the three choices described by
    /// FreeFrequencyDesc.
    /// </summary>
    public static string FrequencyEach => T("每次启动", "每次啟動", "Every launch");
    public static string FrequencyDay => T("每天一次", "每天一次", "Once a day");
    public static string FrequencyManual => T("手动", "手動", "Manual");

    // ---- Premium redesign: header card, plan cards ----
    public static string MoreGroups => T("更多分组", "更多分組", "More groups");
    public static string RefreshGroup => T("刷新当前分组", "刷新目前分組", "Refresh this group");
    public static string HeroTitle => T("Premium 会员", "Premium 會員", "Premium");
    public static string HeroBadge => T("年卡最划算", "年卡最划算", "Best value yearly");
    public static string VipDesc => T("尊贵的 Premium 用户,您的会员权益正在生效中", "尊貴的 Premium 用戶,您的會員權益正在生效中", "Your Premium membership is active");
    public static string ValidUntil => T("有效期至 {0}", "有效期至 {0}", "Valid until {0}");
    public static string SelectPlanTitle => T("选择套餐", "選擇套餐", "Choose a plan");
    public static string PlanBindingHint => T("无需注册登录 · 换机凭码恢复", "無需註冊登入 · 換機憑碼恢復", "No account needed · restore on a new device with your code");
    /// <summary>
    /// The month counts are part of the text, so they do not follow the product ids handled in
    /// PlanName.
    /// </summary>
    public static string PlanYearlyLong => T("年卡 · 12 个月", "年卡 · 12 個月", "Yearly · 12 months");
    public static string PlanQuarterlyLong => T("季卡 · 3 个月", "季卡 · 3 個月", "Quarterly · 3 months");
    public static string PlanMonthlyLong => T("月卡 · 1 个月", "月卡 · 1 個月", "Monthly · 1 month");
    public static string PlanMonthlyNote => T("随时可停", "隨時可停", "Cancel anytime");
    /// <summary>
    /// {0} is a per-month amount that the caller computes. For example, a yearly price of 120 gives
    /// "≈ ¥10/month".
    /// </summary>
    public static string PerMonthApprox => T("约 ¥{0}/月", "約 ¥{0}/月", "≈ ¥{0}/month");
    public static string BestDeal => T("最优惠", "最優惠", "Best deal");
    public static string Continue => T("继续", "繼續", "Continue");

    /// <summary>
    /// The quoted name must stay the same as AccountTitle's text in each language, because the hint
    /// tells the user where to find that page.
    /// </summary>
    public static string PayHintDesktop => T(
        "建议购买前在“购买记录与找回”绑定邮箱，以便卸载重装或换电脑后找回已关联订单的兑换码。未绑定也可继续购买，请妥善保存兑换码。",
        "建議購買前在「購買記錄與找回」綁定電子郵件，以便重新安裝或更換電腦後找回已關聯訂單的兌換碼。未綁定也可繼續購買，請妥善儲存兌換碼。",
        "Before buying, link your email in “Purchases & recovery” to recover codes for linked orders after reinstalling or changing computers. Linking is optional; keep your redemption code safe.");
    public static string HaveCode => T("已有兑换码?", "已有兌換碼?", "Have a code?");
    public static string PremiumSlotHeld => T("输入兑换码可立即恢复专属线路", "輸入兌換碼可立即恢復專屬線路", "Enter your redeem code to restore the premium routes right away");
    public static string SaveCodeCaption => T("请妥善保存兑换码,换机或重装时凭它恢复会员", "請妥善保存兌換碼,換機或重裝時憑它恢復會員", "Keep this code safe: it restores your membership after a reinstall or on a new computer");

    public static string MemberCardTitle => T("Premium 会员", "Premium 會員", "Premium member");
    public static string MemberCardActive => T("权益生效中", "權益生效中", "Active");
    public static string MemberCardNoAds => T("无推广内容", "無推廣內容", "No promotions");
    /// <summary>
    /// Has no placeholder. The English is lowercase and the Chinese opens with a counter word, so
    /// this reads as a suffix to a count drawn next to it.
    /// </summary>
    public static string MemberCardBlocked => T("次危险访问已拦截", "次危險訪問已攔截", "threats blocked");
    /// <summary>
    /// The two spaces and the trailing chevron are part of the text in every language.
    /// </summary>
    public static string MemberCardManage => T("会员中心  ›", "會員中心  ›", "Membership  ›");

    // ---- per-app proxy ----
    public static string AppSplit => T("分应用代理", "分應用代理", "Per-app proxy");
    public static string AppSplitDesc => T("只让指定的应用走代理,或让指定的应用不走代理(会员功能)", "只讓指定的應用走代理,或讓指定的應用不走代理(會員功能)", "Send only chosen apps through the proxy, or keep chosen apps out of it (Premium)");
    public static string AppSplitOff => T("关闭", "關閉", "Off");
    public static string AppSplitProxyOnly => T("仅所选应用走代理", "僅所選應用走代理", "Only the chosen apps use the proxy");
    public static string AppSplitBypass => T("所选应用不走代理", "所選應用不走代理", "The chosen apps bypass the proxy");
    public static string AppSplitAddRunning => T("从正在运行的程序添加", "從正在執行的程式新增", "Add a running app");
    public static string AppSplitBrowse => T("浏览程序文件…", "瀏覽程式檔案…", "Browse for an app…");

    /// <summary>
    /// Explains why the feature is off on one platform. The same explanation is written out in all
    /// three languages.
    /// </summary>
    public static string AppSplitUnsupported => T(
        "macOS 上暂不支持:代理核心目前无法在 macOS 识别连接属于哪个应用。Windows 版可用。",
        "macOS 上暫不支援:代理核心目前無法在 macOS 識別連線屬於哪個應用。Windows 版可用。",
        "Not available on macOS yet: the proxy core cannot tell which app a connection belongs to there. It works on Windows.");

    public static string AppSplitPremium => T("开通会员后可用", "開通會員後可用", "Available with Premium");

    // ---- block counter ----
    public static string BlockStats => T("已拦截 {0} 次 · 近 7 天 {1} 次", "已攔截 {0} 次 · 近 7 天 {1} 次", "{0} blocked in total · {1} in the last 7 days");
    public static string WeeklyReportTitle => T("安全浏览周报", "安全瀏覽週報", "Secure browsing weekly report");

    /// <summary>
    /// {0} is last week's count and {1} the total.
    /// </summary>
    public static string WeeklyReportText => T(
        "上周为你拦截了 {0} 次对恶意、钓鱼或挖矿网站的访问,累计 {1} 次",
        "上週為你攔截了 {0} 次對惡意、釣魚或挖礦網站的訪問,累計 {1} 次",
        "Last week {0} connections to malware, phishing or cryptojacking sites were blocked for you, {1} in total");

    public static string GotIt => T("知道了", "知道了", "Got it");

    // ---- country filter ----
    public static string CountryAll => T("全部国家", "全部國家", "All countries");
    public static string CountryOther => T("其他", "其他", "Other");
    public static string CountryFilterTip => T("按国家筛选节点(会员功能)", "按國家篩選節點(會員功能)", "Filter servers by country (Premium)");
    public static string CountryFilterPremium => T("国家筛选是会员功能", "國家篩選是會員功能", "The country filter is a Premium feature");

    // ---- auto-switch on failure ----
    public static string AutoSwitch => T("连接失败自动切换", "連接失敗自動切換", "Auto-switch on failure");

    public static string AutoSwitchDesc => T(
        "当前节点连续检测不通时,自动换到延迟最低的可用节点并重连(会员功能)",
        "目前節點連續檢測不通時,自動換到延遲最低的可用節點並重連(會員功能)",
        "When the current server keeps failing its check, switch to the fastest working one and reconnect (Premium)");

    public static string AutoSwitchTrying => T("当前节点不可用,正在切换到:{0}", "目前節點不可用,正在切換到:{0}", "Server unavailable, switching to: {0}");
    public static string AutoSwitchNoMore => T("没有找到可用节点,已恢复原来的节点", "沒有找到可用節點,已恢復原來的節點", "No working server found; your original server is restored");

    // ---- secure browsing ----
    public static string SecureBrowsing => T("安全浏览", "安全瀏覽", "Secure browsing");

    public static string SecureBrowsingDesc => T(
        "连接时拦截已知的恶意软件、钓鱼和挖矿网站(会员功能)",
        "連接時攔截已知的惡意軟體、釣魚和挖礦網站(會員功能)",
        "Blocks known malware, phishing and cryptojacking sites while connected (Premium)");

    public static string PromoTag => T("推广", "推廣", "Promo");
    public static string PromoCloseOnce => T("关闭", "關閉", "Close");
    public static string ViewCodes => T("查看兑换码", "查看兌換碼", "View codes");
    public static string Optimize => T("一键优化", "一鍵優化", "Optimize");
    /// <summary>
    /// The slots are the tests done and the tests in all, so 3 of 12 gives "Testing 3/12".
    /// </summary>
    public static string OptimizeProgress => T("测速中 {0}/{1}", "測速中 {0}/{1}", "Testing {0}/{1}");
    public static string Optimizing => T("正在测速 {0} 个节点…", "正在測速 {0} 個節點…", "Testing {0} servers…");

    /// <summary>
    /// {0} is the server name and {1} its latency in milliseconds.
    /// </summary>
    public static string OptimizeDone => T(
        "已切换到最快节点:{0}({1} ms)",
        "已切換到最快節點:{0}({1} ms)",
        "Switched to the fastest server: {0} ({1} ms)");

    public static string OptimizeNone => T("没有测出可用节点,请稍后再试", "沒有測出可用節點,請稍後再試", "No reachable server found, try again later");

    // ---- purchases and email recovery ----
    public static string AccountTitle => T("购买记录与找回", "購買記錄與找回", "Purchases & recovery");
    public static string AccountUnbound => T("验证邮箱以保护你的购买记录。", "驗證電子郵件以保護你的購買記錄。", "Verify an email to protect your purchases.");
    /// <summary>
    /// {0} is the verified email address, shown as given.
    /// </summary>
    public static string AccountBound => T("已验证邮箱：{0}", "已驗證電子郵件：{0}", "Verified email: {0}");
    public static string AccountSession => T("邮箱访问有效期：{0}", "電子郵件存取有效期：{0}", "Email access expires: {0}");
    public static string AccountBind => T("绑定邮箱保护购买记录", "綁定電子郵件保護購買記錄", "Protect purchases by email");
    public static string AccountBindExisting => T("将可绑定的购买记录关联至邮箱", "將可綁定的購買記錄關聯至電子郵件", "Link eligible purchases to an email");
    public static string AccountRecover => T("通过邮箱找回", "透過電子郵件找回", "Recover with email");
    public static string AccountLogout => T("退出邮箱登录", "登出電子郵件", "Sign out of email");
    public static string AccountBindHelp => T("验证你持有的邮箱，将可绑定的购买记录关联至该邮箱。", "驗證你持有的電子郵件，將可綁定的購買記錄關聯至該信箱。", "Verify an email you control to link eligible purchases.");
    public static string AccountRecoverHelp => T("输入购买记录之前绑定的邮箱。未绑定邮箱的订单需要联系客服先核验购买凭证。", "輸入購買記錄之前綁定的電子郵件。未綁定電子郵件的訂單需要聯絡客服先核驗購買憑證。", "Enter the email previously linked to your purchases. Unlinked orders require support to verify the purchase first.");
    public static string AccountEmail => T("邮箱地址", "電子郵件地址", "Email address");
    public static string AccountSend => T("发送验证码", "傳送驗證碼", "Send verification code");
    public static string AccountResend => T("重新发送验证码", "重新傳送驗證碼", "Resend code");
    /// <summary>
    /// {0} is the number of seconds left before a resend is allowed.
    /// </summary>
    public static string AccountResendIn => T("{0} 秒后可重发", "{0} 秒後可重傳", "Resend in {0} s");
    public static string AccountOtp => T("6 位邮箱验证码", "6 位電子郵件驗證碼", "6-digit verification code");
    public static string AccountVerify => T("验证邮箱", "驗證電子郵件", "Verify email");
    /// <summary>
    /// {0} is the number of seconds before the code expires.
    /// </summary>
    public static string AccountSent => T("验证码将在 {0} 秒后失效。", "驗證碼將在 {0} 秒後失效。", "Code expires in {0} s.");
    public static string AccountExpired => T("验证码已过期，请重新获取。", "驗證碼已過期，請重新取得。", "This code has expired. Request another code.");
    public static string AccountEmailInvalid => T("请输入有效的邮箱地址。", "請輸入有效的電子郵件地址。", "Enter a valid email address.");
    public static string AccountOtpInvalid => T("请输入邮件中的 6 位验证码。", "請輸入郵件中的 6 位驗證碼。", "Enter the 6-digit code from your email.");
    public static string AccountVerificationFailed => T("验证码错误或已过期，请检查或重新获取。", "驗證碼錯誤或已過期，請檢查或重新取得。", "The code is incorrect or expired. Check it or request another code.");
    public static string AccountRateLimited => T("请求过于频繁，请稍后重试。", "請求過於頻繁，請稍後重試。", "Too many requests. Wait before trying again.");
    public static string AccountDeliveryUnavailable => T("邮件发送暂不可用，请稍后重试。", "郵件傳送暫不可用，請稍後重試。", "Email delivery is temporarily unavailable. Try again later.");
    public static string AccountBindingConflict => T("这些购买记录已绑定其他邮箱，请使用原邮箱或联系客服。", "這些購買記錄已綁定其他電子郵件，請使用原信箱或聯絡客服。", "These purchases are already linked to another email. Use that email or contact support.");
    public static string AccountUnavailable => T("购买记录找回暂不可用，请检查网络后稍后重试。", "購買記錄找回暫不可用，請檢查網路後稍後重試。", "Purchase recovery is temporarily unavailable. Check your connection and try again later.");
    public static string AccountCodeUnavailable => T("此订单无法提供可用兑换码，可能已退款或作废。", "此訂單無法提供可用兌換碼，可能已退款或作廢。", "This order cannot provide a usable code. It may be refunded or revoked.");
    public static string AccountOrderNotFound => T("此订单暂不可访问，请重新验证购买邮箱或联系客服。", "此訂單暫不可存取，請重新驗證購買電子郵件或聯絡客服。", "This order is no longer accessible. Verify your purchase email again or contact support.");
    public static string AccountVerified => T("邮箱验证成功", "電子郵件驗證成功", "Email verified");
    public static string AccountNoOrders => T("暂无可查看的订单。", "暫無可查看的訂單。", "No orders are currently available.");
    public static string AccountHistoryHelp => T("重装后可验证已绑定的邮箱找回订单。查看订单或兑换码不会改变会员权益。", "重裝後可驗證已綁定的電子郵件找回訂單。查看訂單或兌換碼不會改變會員權益。", "Verify your linked email to find your orders after reinstalling. Viewing orders or codes does not change your membership.");
    public static string AccountLegacyHelp => T("旧订单没有绑定邮箱？请联系客服核验购买凭证。", "舊訂單沒有綁定電子郵件？請聯絡客服核驗購買憑證。", "Old order without an email? Contact support to verify your purchase.");
    public static string AccountMore => T("加载更多订单", "載入更多訂單", "Load more orders");
    public static string AccountReveal => T("查看兑换码", "查看兌換碼", "View restore code");
    public static string AccountUseCode => T("填入此码以恢复会员", "填入此碼以恢復會員", "Enter this code to restore");
    public static string AccountPending => T("待支付", "待付款", "Awaiting payment");
    public static string AccountPaid => T("已支付", "已付款", "Paid");
    public static string AccountRefunded => T("已退款", "已退款", "Refunded");
    public static string AccountExpiredMembership => T("已支付 · 会员已到期", "已付款 · 會員已到期", "Paid · membership expired");
    public static string AccountOrder => T("订单：{0}", "訂單：{0}", "Order: {0}");
    public static string AccountCreated => T("创建时间：{0}", "建立時間：{0}", "Created: {0}");
    public static string AccountPaidAt => T("支付时间：{0}", "付款時間：{0}", "Paid: {0}");
    public static string AccountExpiry => T("会员到期：{0}", "會員到期：{0}", "Membership expiry: {0}");
    public static string AccountProtect => T("请保存兑换码，也可验证邮箱以便重装后找回购买记录。", "請儲存兌換碼，也可驗證電子郵件以便重裝後找回購買記錄。", "Keep your code, or verify an email to recover your purchases after reinstalling.");
    public static string AccountReplayed => T("该请求已接收，请关闭验证并刷新购买记录以确认结果。", "該請求已接收，請關閉驗證並重新整理購買記錄以確認結果。", "This request was already received. Close verification and refresh your purchases to check the result.");
    public static string AccountSupport => T("复制客服邮箱", "複製客服電子郵件", "Copy support email address");
    public static string AccountCancel => T("取消验证", "取消驗證", "Cancel verification");
    public static string AccountLoading => T("正在加载购买记录…", "正在載入購買記錄…", "Loading purchases…");
    /// <summary>
    /// The currency is named in the text itself (CNY, or its Chinese name), so {1} should be a bare
    /// amount; {0} and {2} are filled by the caller.
    /// </summary>
    public static string AccountDetails => T("{0} · 人民币 {1} · {2}", "{0} · 人民幣 {1} · {2}", "{0} · CNY {1} · {2}");

    public static string AccountChangeEmail => T("更换邮箱", "更換電子郵件", "Change email");
    public static string AccountNewEmail => T("新邮箱地址", "新電子郵件地址", "New email address");
    public static string AccountChangeHelp => T("需要同时验证当前和新邮箱。当前邮箱不可用时，请联系客服核验购买凭证。", "需要同時驗證目前和新電子郵件。目前信箱不可用時，請聯絡客服核驗購買憑證。", "Verify both your current and new email. If the current email is unavailable, contact support for purchase verification.");
    public static string AccountOldOtp => T("当前邮箱验证码", "目前電子郵件驗證碼", "Current email verification code");
    public static string AccountNewOtp => T("新邮箱验证码", "新電子郵件驗證碼", "New email verification code");

    /// <summary>
    /// {0} is the current email, {1} a scope phrase and {2} the new email. AccountScopeBrand and
    /// AccountScopeApp below are worded to fill the {1} slot in each language.
    /// </summary>
    public static string AccountChangeConfirm => T(
        "将 {0} 已绑定的{1}全部购买记录迁移至 {2}，并与新邮箱已有订单合并。其他已登录设备需要重新验证邮箱。退款或作废订单仍不可用。",
        "將 {0} 已綁定的{1}全部購買記錄遷移至 {2}，並與新信箱已有訂單合併。其他已登入裝置需要重新驗證電子郵件。退款或作廢訂單仍不可用。",
        "Transfer all purchases bound to {0} for {1} to {2}, and merge them with any purchases already there. Other signed-in devices must verify their email again. Refunded or revoked orders remain unusable.");

    public static string AccountChangeApply => T("确认更换邮箱", "確認更換電子郵件", "Confirm email change");
    /// <summary>
    /// {0} and {1} are the two addresses and {2} the expiry in seconds.
    /// </summary>
    public static string AccountChangeSent => T("验证码已发送至 {0} 和 {1}，将在 {2} 秒后失效。", "驗證碼已傳送至 {0} 和 {1}，將在 {2} 秒後失效。", "Codes were sent to {0} and {1}. Expires in {2} s.");
    public static string AccountSessionRequired => T("更换前请先验证购买邮箱。", "更換前請先驗證購買電子郵件。", "Verify your purchase email before changing it.");
    public static string AccountChangeSame => T("请输入其他邮箱地址。", "請輸入其他電子郵件地址。", "Enter a different email address.");
    public static string AccountChangeInvalid => T("验证码错误或已过期，请检查两个验证码或重新获取。", "驗證碼錯誤或已過期，請檢查兩個驗證碼或重新取得。", "The verification codes are incorrect or expired. Check them or request new codes.");
    public static string AccountScopeChanged => T("购买记录范围已变化，请刷新后重新开始邮箱验证。", "購買記錄範圍已變更，請重新整理後重新開始電子郵件驗證。", "The purchase scope changed. Refresh and restart email verification.");
    public static string AccountChanged => T("邮箱绑定已变化，请刷新并重新验证邮箱。", "電子郵件綁定已變更，請重新整理並重新驗證電子郵件。", "Your email binding changed. Refresh and verify your email again.");
    public static string AccountChangeConfirmation => T("请先确认订单迁移与合并范围。", "請先確認訂單遷移與合併範圍。", "Confirm the transfer and merge before continuing.");
    public static string AccountChangeUnavailable => T("当前服务暂不支持更换邮箱，请稍后重试。", "目前服務暫不支援更換電子郵件，請稍後重試。", "Email changes are unavailable on this server. Try again later.");
    public static string AccountChangeDone => T("邮箱更换成功", "電子郵件更換成功", "Email changed");
    /// <summary>
    /// The Chinese ends with a possessive particle because the text sits inside
    /// AccountChangeConfirm's {1} slot, right before the noun.
    /// </summary>
    public static string AccountScopeBrand => T("本品牌 Android 和 PC 客户端的", "本品牌 Android 和 PC 用戶端的", "this brand across Android and PC");
    public static string AccountScopeApp => T("本应用的", "本應用程式的", "this app");

    /// <summary>
    /// Maps an email-account error code from the server to a message. Several codes share one
    /// message; for example, both email_rate_limited and account_rate_limited give
    /// AccountRateLimited. Any code not listed, null included, falls to the generic
    /// AccountUnavailable, so the user never sees a raw code.
    /// </summary>
    public static string AccountError(string code)
    {
        return code switch
        {
            "invalid_email" => AccountEmailInvalid,
            "email_code_invalid_or_expired" => AccountVerificationFailed,
            "email_rate_limited" or "account_rate_limited" => AccountRateLimited,
            "email_delivery_unavailable" or "account_email_unavailable" or "account_email_send_failed" => AccountDeliveryUnavailable,
            "account_binding_conflict" => AccountBindingConflict,
            "order_not_found" => AccountOrderNotFound,
            "order_code_unavailable" => AccountCodeUnavailable,
            "account_request_replayed" => AccountReplayed,
            "change_email_same" => AccountChangeSame,
            "account_session_required" => AccountSessionRequired,
            "email_change_invalid_or_expired" => AccountChangeInvalid,
            "email_change_scope_changed" => AccountScopeChanged,
            "email_change_confirmation_required" => AccountChangeConfirmation,
            "account_changed" => AccountChanged,
            _ => AccountUnavailable,
        };
    }

    /// <summary>
    /// Maps a redeem or order error code to text through inline T calls, which use the
    /// extra-language tables in the same way as the properties. A code not listed is returned
    /// unchanged, so an unexpected server code is shown to the user exactly as it arrived.
    /// </summary>
    public static string ErrorText(string code)
    {
        return code switch
        {
            "invalid_code" => T("兑换码无效", "兌換碼無效", "Invalid code"),
            "code_expired" => T("兑换码已过期", "兌換碼已過期", "This code has expired"),
            "code_revoked" => T("兑换码已作废", "兌換碼已作廢", "This code was revoked"),
            "code_transfer_cooldown" => T("该兑换码 7 天内刚换过电脑,暂时不能再次转移", "該兌換碼 7 天內剛換過電腦,暫時不能再次轉移", "This code moved to another computer within the last 7 days and cannot move again yet"),
            "unknown_order" => T("找不到该订单", "找不到該訂單", "Order not found"),
            "invalid_product" or "invalid_channel" => T("该套餐或支付方式暂不可用", "該套餐或支付方式暫不可用", "This plan or payment method is unavailable"),
            "external_pay_unconfigured" or "signed_verification_unavailable" => T("服务暂时不可用,请稍后再试", "服務暫時不可用,請稍後再試", "Service temporarily unavailable, please try again later"),
            "invalid_response" => T("服务器返回异常", "伺服器回傳異常", "Unexpected server response"),
            _ => code,
        };
    }

    /// <summary>
    /// Turns a product id into its short plan name through the localised properties. An unknown id,
    /// such as a new plan that is not listed here, is returned unchanged as its raw id.
    /// </summary>
    public static string PlanName(string productId)
    {
        return productId switch
        {
            "sub_monthly" => PlanMonthly,
            "sub_quarterly" => PlanQuarterly,
            "sub_yearly" => PlanYearly,
            _ => productId,
        };
    }

    /// <summary>
    /// Turns a payment channel id into its localised display name. Any id not listed is returned
    /// unchanged.
    /// </summary>
    public static string ChannelName(string channel)
    {
        return channel switch
        {
            "alipay" => Alipay,
            "wxpay" => Wxpay,
            _ => channel,
        };
    }
}
