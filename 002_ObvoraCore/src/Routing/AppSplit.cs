using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Models.CoreConfigs;
using Obvora.Core.Entitlement;
using Obvora.Core.Storage;

namespace Obvora.Core.Routing;

/// <summary>
/// Per-app proxy ("app split"): let the proxy handle only the chosen apps
/// (proxy-only) or exclude them (bypass), via Xray's process-level route match.
///
/// Rules sit before every user rule so they win the first-match pass.
/// </summary>
public static class AppSplit
{
    public const string ModeOff = "off";
    public const string ModeProxyOnly = "proxy";
    public const string ModeBypass = "bypass";
    public const int MaxEntries = 100;

    private const string ModeKey = "app_split_mode";
    private const string EntriesKey = "app_split_entries";

    /// <summary>
    /// The control is offered on Windows and Linux only; elsewhere the settings
    /// page hides it and nothing is stamped into the config.
    /// </summary>
    public static bool IsSupported => Utils.IsWindows() || Utils.IsLinux();

    public static string Mode
    {
        // Any stored value other than the two known modes, including a missing key, reads as off.
        get =>
            CoreStore.Instance.Get(ModeKey) is ModeProxyOnly or ModeBypass
                ? CoreStore.Instance.Get(ModeKey)!
                : ModeOff;
        // Off or an unknown value clears the key instead of storing it, so the getter falls back
        // to off.
        set => CoreStore.Instance.Set(ModeKey,
            value is ModeProxyOnly or ModeBypass ? value : null);
    }

    public static List<AppSplitEntry> Entries
    {
        get
        {
            try
            {
                // A missing key reads as an empty array. Malformed JSON is swallowed by the catch
                // and also yields an empty list, so a corrupt setting disables the feature instead
                // of throwing.
                return JsonSerializer.Deserialize<List<AppSplitEntry>>(CoreStore.Instance.Get(EntriesKey) ?? "[]")
                       ?? new List<AppSplitEntry>();
            }
            catch { return new List<AppSplitEntry>(); }
        }
        // An empty list removes the key. Only the first MaxEntries (100) entries are persisted;
        // the rest are dropped without notice.
        set => CoreStore.Instance.Set(EntriesKey,
            value.Count == 0 ? null : JsonSerializer.Serialize(value.Take(MaxEntries)));
    }

    /// <summary>Off without entitlement — the control's state stays
    /// persisted, but the config goes out unchanged.</summary>
    public static bool IsActive =>
        IsSupported && Mode != ModeOff && Entries.Count > 0 &&
        EntitlementStore.IsEntitled();

    /// <summary>
    /// Stamps the process-routing rules into a freshly generated Xray config.
    /// </summary>
    public static void Apply(V2rayConfig config)
    {
        if (!IsActive) return;
        // Only Windows passes a system folder. On Linux the empty string turns off the
        // system-folder exclusion in Matchers, so every path entry may also admit its owning
        // folder.
        int inserted = InsertRules(config, Mode, Entries, Utils.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : "");
        if (inserted > 0)
            Logging.SaveLog(
                $"Obvora: per-app proxy {Mode} ({Entries.Count} apps)");
    }

    /// <summary>
    /// Process names for Xray. An entry with a path is matched by its normalized
    /// path; unless it lives in the system folder, its own containing folder is
    /// admitted as well (see <see cref="OwnFolder"/>). An entry without a path is
    /// matched by its bare name, provided the name holds no separator.
    /// </summary>
    public static List<string> Matchers(IEnumerable<AppSplitEntry> entries, string systemFolder)
    {
        var list = new List<string>();
        var system = Normalize(systemFolder);
        foreach (var e in entries)
        {
            var path = Normalize(e.Path);
            if (path.Length > 0)
            {
                list.Add(path);
                // The trailing "/" keeps a sibling such as C:/WindowsApps from counting as inside
                // C:/Windows.
                if (!(system.Length > 0 && path.StartsWith(system + "/",
                        StringComparison.OrdinalIgnoreCase)))
                {
                    // Example: C:\Apps\Foo Bar\foobar.exe yields "C:/Apps/Foo Bar/foobar.exe" and
                    // also "C:/Apps/Foo Bar/", because "foobar" equals the squashed folder name.
                    var folder = OwnFolder(path);
                    if (folder is not null) list.Add(folder);
                }
            }
            else
            {
                var name = e.Name.Trim();
                // A name with a separator but no path is skipped, since it can be neither a path
                // match nor a bare name.
                if (name.Length > 0 && !name.Contains('/') && !name.Contains('\\'))
                    list.Add(name);
            }
        }
        // Distinct keeps the first occurrence, so entries that share a folder do not repeat it.
        return list.Distinct().ToList();
    }

    /// <summary>
    /// The folder that owns an executable: one of the two nearest parent folders
    /// whose squashed name contains, or is contained in, the executable's squashed
    /// stem. Returns null when no folder qualifies.
    /// </summary>
    private static string? OwnFolder(string path)
    {
        var parts = path.Split('/');
        // drive + directory + basename, or there is no folder left to own
        if (parts.Length < 3) return null;
        var stem = Squash(Path.GetFileNameWithoutExtension(parts[^1]));
        // a thin stem cannot prove ownership by substring
        if (stem.Length < 3) return null;
        // Only the two nearest parents are checked, and never index 0. Index 0 is the drive, or
        // the empty segment before a leading "/" on Linux. Example: C:/Apps/Foo/bin/foo.exe skips
        // "bin" and returns "C:/Apps/Foo/".
        for (int d = parts.Length - 2; d >= Math.Max(1, parts.Length - 3); d--)
        {
            var dir = Squash(parts[d]);
            // Folder names shorter than 3 characters would match too loosely by substring.
            if (dir.Length < 3) continue;
            if (dir.Contains(stem) || stem.Contains(dir))
                return string.Join('/', parts[..(d + 1)]) + "/";
        }
        return null;
    }

    /// <summary>Folder/stem comparison ignores case, spaces, and the dashed or
    /// underscored renames where the executable drops or adds a word of the
    /// folder's name (default-menu.exe in default-menu/).</summary>
    private static string Squash(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// The rewrites <see cref="Apply"/> performs on a real
    /// <c>routing.rules</c>/<c>inbounds</c>/<c>outbounds</c> list, in place,
    /// returning how many rules it added (0 when nothing applies) so callers can log.
    /// <para>
    /// Bypass adds one rule sending the matched apps to <c>direct</c>.
    /// Proxy-only adds two: the matched apps to the <c>proxy</c> outbound (or the
    /// proxy balancer when there is no such outbound), and everything else arriving
    /// through the same inbounds to <c>direct</c>. The <c>api</c> inbound is never
    /// bound.
    /// </para>
    /// </summary>
    public static int InsertRules(
        V2rayConfig config, string mode, List<AppSplitEntry> entries, string systemFolder)
    {
        if (mode != ModeProxyOnly && mode != ModeBypass || config.routing?.rules is null)
            return 0;
        var matchers = Matchers(entries, systemFolder);
        // Tagless inbounds cannot be named in a rule. The api inbound is left out so control
        // traffic never falls into app routing.
        var matching = (config.inbounds ?? new())
            .Select(i => i.tag)
            .Where(t => !string.IsNullOrEmpty(t) && t != "api")
            .ToList();
        // Without a process matcher or a bindable inbound, no rule could match, so the config
        // stays untouched.
        if (matchers.Count == 0 || matching.Count == 0) return 0;
        if (mode == ModeBypass)
        {
            // A rule pointing to a missing direct outbound would make the config invalid, so
            // bypass gives up.
            if (config.outbounds is not { } outbounds ||
                outbounds.All(o => o.tag != "direct")) return 0;
            config.routing!.rules!.Insert(0, new RulesItem4Ray
            {
                type = "field",
                inboundTag = matching,
                process = matchers,
                outboundTag = "direct",
            });
            return 1;
        }
        var proxyRule = new RulesItem4Ray
        {
            type = "field",
            inboundTag = matching,
            process = matchers,
        };
        // The proxy rule must name an outbound or balancer that exists in this
        // config; otherwise nothing is inserted.
        const string balancerTag = "proxy-balancer";
        // ModeProxyOnly doubles as the outbound tag "proxy".
        if (config.outbounds?.Any(o => o.tag == ModeProxyOnly) == true)
            proxyRule.outboundTag = ModeProxyOnly;
        else if (config.routing!.balancers?.Any(b => b.tag == balancerTag) == true)
            proxyRule.balancerTag = balancerTag;
        else return 0;
        // This check comes after the proxy rule is prepared but before any insert, so a failure
        // leaves the rules list unchanged.
        if (config.outbounds?.Any(o => o.tag == "direct") != true) return 0;
        // Xray matches rules in order: the proxy rule first, then the
        // inbound-level default-to-direct behind it.
        config.routing.rules!.Insert(0, proxyRule);
        // The tcp,udp network condition turns this into a catch-all for the bound inbounds. It
        // must come after the process rule, or it would swallow the chosen apps too.
        config.routing.rules!.Insert(1, new RulesItem4Ray
        {
            type = "field",
            inboundTag = matching,
            network = "tcp,udp",
            outboundTag = "direct",
        });
        return 2;
    }

    /// <summary>Trims the path, unifies separators to '/' and drops trailing ones.</summary>
    private static string Normalize(string path) =>
        (path ?? "").Trim().Replace('\\', '/').TrimEnd('/');
}
