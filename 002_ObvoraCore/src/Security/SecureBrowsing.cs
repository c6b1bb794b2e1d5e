using ServiceLib.Common;
using ServiceLib.Models.CoreConfigs;
using Obvora.Core.Entitlement;
using Obvora.Core.Storage;

namespace Obvora.Core.Security;

/// <summary>
/// Blocks known malware, phishing and scam domains by routing them to a loopback TCP socket that accepts and resets each connection.
/// <para>Deliberately not <see cref="TunnelExclusions"/>: this must <i>change</i> a routing outcome, not preserve one, so it is the first rule the config ever gets.</para>
/// </summary>
public static class SecureBrowsing
{
    private const string EnabledKey = "secure_browsing_enabled";

    public const int MaxRules = 50000;
    public const string SinkholeTag = "malware-sinkhole";

    private static readonly string[] AllowedPrefixes = ["domain:", "keyword:", "regexp:", "full:"];
    private static readonly Lazy<List<string>> Bundled = new(() => ParseRules(ReadBundled()));

    public static bool Enabled
    {
        // Any value other than "0", including a missing key, means enabled.
        get => CoreStore.Instance.Get(EnabledKey) != "0";
        // Enabling clears the key instead of storing a value, so the default of on applies.
        set => CoreStore.Instance.Set(EnabledKey, value ? null : "0");
    }

    /// <summary>On only when enabled and the install is licensed.</summary>
    public static bool IsActive => Enabled && EntitlementStore.IsEntitled();

    /// <remarks>Runs after the rule set is final: any later mutation of <c>routing.rules</c> would shift the index this relies on.</remarks>
    public static void Apply(V2rayConfig config)
    {
        if (!IsActive)
        {
            return;
        }

        // A zero port means the sinkhole failed to start, and the rule then falls back to the
        // existing block outbound.
        if (PrependBlockRule(config, active: true, Bundled.Value, BlockSinkhole.EnsureStarted()))
        {
            Logging.SaveLog($"Obvora: secure browsing on ({Bundled.Value.Count} rules)");
        }
    }

    /// <summary>
    /// Lines trimmed, comments dropped, held to the prefixes Xray accepts here, deduplicated and capped.
    /// </summary>
    public static List<string> ParseRules(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<string>();
        }

        return raw.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && line[0] != '#' && AllowedPrefixes.Any(p => line.StartsWith(p, StringComparison.Ordinal)))
            .Distinct()
            .Take(MaxRules)
            .ToList();
    }

    /// <remarks>Separate from Apply so a test can drive it without the entitlement and persistence layers.</remarks>
    public static bool PrependBlockRule(V2rayConfig config, bool active, List<string> domains, int sinkholePort = 0)
    {
        if (!active || domains.Count == 0 || config.routing?.rules == null || config.outbounds == null)
        {
            return false;
        }

        // Without a sinkhole the existing block outbound is used; with one, traffic is redirected to it.
        string outboundTag = "block";
        if (sinkholePort > 0)
        {
            outboundTag = SinkholeTag;
            // Checking for the tag first keeps repeated calls from adding a second sinkhole
            // outbound.
            if (config.outbounds.All(o => o.tag != SinkholeTag))
            {
                config.outbounds.Add(new Outbounds4Ray
                {
                    tag = SinkholeTag,
                    protocol = "freedom",
                    settings = new Outboundsettings4Ray
                    {
                        // IPv4 rather than localhost, which may resolve to ::1.
                        redirect = $"127.0.0.1:{sinkholePort}",
                    },
                });
            }
        }
        else if (config.outbounds.All(o => o.tag != "block"))
        {
            // With no sinkhole and no block outbound, a rule would point at a missing tag, so
            // nothing is added.
            return false;
        }

        // First, because routing is first-match-wins. domain: is a suffix match that also
        // matches the label itself, so one row covers apex and subdomains.
        config.routing.rules.Insert(0, new RulesItem4Ray
        {
            type = "field",
            domain = domains,
            outboundTag = outboundTag,
        });
        return true;
    }

    private static string ReadBundled()
    {
        // A missing resource yields an empty list, which makes PrependBlockRule do nothing.
        using var gz = typeof(SecureBrowsing).Assembly.GetManifestResourceStream("malware_domains.txt.gz");
        if (gz is null)
        {
            return "";
        }

        using var stream = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static int BundledRuleCount => Bundled.Value.Count;
}
