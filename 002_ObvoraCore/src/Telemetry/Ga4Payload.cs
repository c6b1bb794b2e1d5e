/*
 * Builds GA4 Measurement Protocol request bodies. Helpers produce platform, architecture and OS
 * strings. LaunchParams and CrashParams assemble per-event parameter maps, and Body wraps one
 * event with the client id, session id and user properties into the JSON that the telemetry sender
 * posts. Free-text values pass through Clip to stay within the 100-character parameter limit.
 * Nothing here touches the network or storage.
 */
namespace Obvora.Core.Telemetry;

using System.Runtime.InteropServices;
using System.Text.Json;
using ServiceLib.Common;

/// <summary>
/// GA4 payload construction: platform and OS strings, launch and crash
/// event parameters, and the Measurement Protocol body.
/// </summary>
public static class Ga4Payload
{
    public const string LaunchEvent = "desktop_launch";
    public const string CrashEvent = "desktop_crash";
    private const int MaxParamLength = 100;

    /// Runtime platform tag.
    public static string Platform => Utils.IsWindows() ? "windows" : Utils.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// The lower-cased enum name of the process architecture; for example, X64 becomes "x64".
    /// </summary>
    public static string Arch => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// "Windows 10.0.26200" / "macOS 14.5.0" / "Linux 6.8.0" style line.
    public static string OsVersion()
    {
        var desc = RuntimeInformation.OSDescription.Trim();
        var version = Environment.OSVersion.Version;
        // On systems other than Windows and macOS, the name is the first word of OSDescription,
        // and the numbers always come from Environment.OSVersion, giving for example "Linux
        // 6.8.0".
        var name = Utils.IsWindows() ? "Windows" : Utils.IsMacOS() ? "macOS" : desc.Split(' ').FirstOrDefault() ?? "Linux";
        return Clip($"{name} {version.Major}.{version.Minor}.{version.Build}");
    }

    public static Dictionary<string, object?> LaunchParams(
        string versionName,
        int versionCode,
        string platform,
        string arch,
        string os,
        string language,
        bool entitled,
        int installAgeDays,
        bool packaged)
    {
        return new Dictionary<string, object?>
        {
            ["app_version"] = versionName,
            ["version_code"] = versionCode,
            ["platform"] = platform,
            ["arch"] = arch,
            ["os"] = os,
            ["language"] = Clip(string.IsNullOrWhiteSpace(language) ? "unknown" : language),
            ["member"] = entitled ? "yes" : "no",
            ["install_age_days"] = Math.Max(0, installAgeDays),
            ["install_kind"] = packaged ? "package" : "portable",
            ["engagement_time_msec"] = 1,
        };
    }

    public static Dictionary<string, object?> CrashParams(Exception exception, string source, string versionName, string platform)
    {
        // Unwrap AggregateException — its own types are not actionable, the inner type is.
        var root = exception;
        // Descends through the first inner exception at each level; for example,
        // Aggregate(Aggregate(IOException)) reports IOException. An AggregateException with no
        // inner exceptions stays as the root.
        while (root is AggregateException aggregate && aggregate.InnerExceptions is [{ } inner, ..])
        {
            root = inner;
        }
        return new Dictionary<string, object?>
        {
            ["app_version"] = versionName,
            ["platform"] = platform,
            ["source"] = Clip(source),
            ["exception"] = Clip(root.GetType().FullName ?? root.GetType().Name),
            ["frames"] = Clip(TopFrames(root)),
            ["engagement_time_msec"] = 1,
        };
    }

    /// <summary>Top 3 frames of a managed stack, as "Class.Method &lt; Class.Method &lt; ...".</summary>
    public static string TopFrames(Exception exception)
    {
        var frames = new List<string>();
        var stack = exception.StackTrace ?? "";
        foreach (var raw in stack.Split('\n'))
        {
            var line = raw.Trim();
            // Only lines that start with "at " are frames; other lines, such as end-of-stack
            // markers, are skipped.
            if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;
            line = line[3..];
            var paren = line.IndexOf('(');
            if (paren > 0) line = line[..paren];
            var inFile = line.IndexOf(" in ", StringComparison.Ordinal);
            if (inFile > 0) line = line[..inFile];
            var parts = line.Split('.');
            frames.Add(parts.Length >= 2 ? parts[^2] + "." + parts[^1] : line);
            if (frames.Count == 3) break;
        }
        // An exception that was never thrown has a null StackTrace and yields "?".
        return frames.Count > 0 ? string.Join(" < ", frames) : "?";
    }

    /// GA4 Measurement Protocol body with session params merged into each event.
    public static string Body(
        string clientId,
        string sessionId,
        string eventName,
        Dictionary<string, object?> parameters,
        Dictionary<string, string> userProperties,
        bool debug)
    {
        // Copying the caller's map means adding session_id and debug_mode leaves it unchanged; a
        // session_id already in parameters is overwritten.
        var eventParams = new Dictionary<string, object?>(parameters) { ["session_id"] = sessionId };
        if (debug) eventParams["debug_mode"] = 1;
        var body = new Dictionary<string, object?>
        {
            ["client_id"] = clientId,
            ["non_personalized_ads"] = true,
            ["user_properties"] = userProperties.ToDictionary(kv => kv.Key, kv => (object?)new Dictionary<string, object?> { ["value"] = Clip(kv.Value) }),
            ["events"] = new[] { new Dictionary<string, object?> { ["name"] = eventName, ["params"] = eventParams } },
        };
        return JsonSerializer.Serialize(body);
    }

    /// GA4 string params cap at 100 characters.
    public static string Clip(string value)
    {
        // Cuts by UTF-16 code units, so a 130-character string keeps its first 100.
        return value.Length > MaxParamLength ? value[..MaxParamLength] : value;
    }
}
