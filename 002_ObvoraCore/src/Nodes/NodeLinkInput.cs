using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;

namespace Obvora.Core.Nodes;

public sealed record NodeLinkInput(string Links, int Count, int? InvalidLine, EConfigType? UnsupportedProtocol = null)
{
    /// Checks the complete input before any import: trimmed non-empty lines, one valid proxy
    /// link per line; the first bad line fails the whole input and no links are returned.
    /// Line numbers count blank lines.
    public static NodeLinkInput Parse(string text)
    {
        var links = new List<string>();
        // Null input is read as empty, giving zero links and no invalid line.
        using var reader = new StringReader(text ?? "");
        string? raw;
        var line = 0;
        while ((raw = reader.ReadLine()) is not null)
        {
            line++;
            // Strips a byte order mark even after leading whitespace, then trims again.
            var candidate = raw.Trim().TrimStart('\uFEFF').Trim();
            if (candidate.Length == 0)
                continue;
            var profile = ServiceLib.Handler.Fmt.FmtHandler.ResolveConfig(candidate, out _);
            // A link that resolves to a type Xray does not support is reported apart from
            // malformed links, with its type.
            if (profile is not null && !ServiceLib.Global.XraySupportConfigType.Contains(profile.ConfigType))
                return new NodeLinkInput("", 0, line, profile.ConfigType);

            if (profile is null || !profile.IsValid()
                || !NodeValidator.ValidateCredentials(profile).Success
                || !NodeValidator.Validate(profile, ECoreType.Xray).Success)
                return new NodeLinkInput("", 0, line);

            links.Add(candidate);
        }
        // Kept links are the trimmed forms, joined with newlines; Count equals the number of
        // non-blank lines.
        return new NodeLinkInput(string.Join('\n', links), links.Count, null);
    }
}
