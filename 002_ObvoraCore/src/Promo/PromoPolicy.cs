/*
 * Decides which managed promo items may be shown for a placement, how they render and how often
 * they may repeat. Select runs each item through Matches for targeting, ranks the items that pass,
 * turns them into PromoView objects via Resolve, drops repeated ids and keeps at most
 * MaxPerPlacement. Matches checks id, placement, audience, language, platform, version range and
 * time window. Resolve takes text from the item's i18n object or its Chinese and English fields,
 * then applies defaults and clamps to the display and frequency settings. FrequencyAllows is a
 * separate check that callers make against stored show history.
 */
using System.Globalization;
using System.Text.Json;
using Obvora.Core.Config;

namespace Obvora.Core.Promo;

/// <summary>
/// Show history for one promo: the yyyy-MM-dd day it was last counted on, how many times it was
/// shown that day, and the Unix-millisecond time of the last show.
/// </summary>
public sealed record PromoShown(string Day, int Count, long LastMillis);

/// <summary>
/// Runtime-neutral eligibility and rendering rules for managed ads. The service only adds network, time and storage;
/// this class is easy to unit-test.
/// </summary>
public static class PromoPolicy
{
    public const string PlacementHome = "home";
    public const string PlacementServers = "servers";
    public const string PlacementFeed = "feed";
    public const string PlacementInterstitial = "interstitial";
    public const string TriggerLaunch = "launch";
    public const string TriggerConnect = "connect";
    /// <summary>
    /// Used when an item sets no GapAfterAnyMinutes; Resolve clamps the final value to 0–1440.
    /// </summary>
    public const int DefaultGapAfterAnyMinutes = 1;
    public const string ActionUrl = "url";

    public const string ActionPremium = "premium";
    /// <summary>
    /// Applied by Select after ranking and de-duplication.
    /// </summary>
    public const int MaxPerPlacement = 3;

    /// <summary>
    /// Filters and orders the managed feed for one placement. Items without an image stay text-only, unknown values
    /// are ignored, and only localized text that matches the active language is rendered.
    /// </summary>
    public static List<PromoView> Select(IEnumerable<PromoItem>? items, string placement, PromoContext context)
    {
        // Entitled users get no promos at all, and a null feed gives an empty list rather than
        // null.
        if (items == null || context.Entitled) return new();

        // The original index is captured before sorting so ThenBy keeps feed order among equal
        // weights, with a missing weight counting as 0. For example, weights 5, null, 5 give the
        // order item0, item2, item1. Grouping by Id after Resolve keeps the highest-ranked view
        // for a repeated id.
        return items
            .Select((item, index) => new { item, index })
            .Where(p => p.item != null && Matches(p.item!, placement, context))
            .OrderByDescending(p => p.item.Weight ?? 0)
            .ThenBy(p => p.index)
            .Select(p => Resolve(p.item!, context.Language))
            .Where(v => v != null)
            .Select(v => v!)
            .GroupBy(v => v.Id)
            .Select(g => g.First())
            .Take(MaxPerPlacement)
            .ToList();
    }

    private static bool Matches(PromoItem item, string placement, PromoContext context)
    {
        // Ids must be 1–64 characters after trimming; a null id counts as empty.
        if ((item.Id?.Trim() ?? "").Length is > 64 or 0) return false;

        // A missing placement means home; only the item side is trimmed and lowercased, so the
        // placement argument must already be lowercase.
        if (Normalize(item.Placement, PlacementHome) != placement) return false;

        // Version 1 is free-only.
        var audience = Normalize(item.Audience, "all");
        if (audience is not ("all" or "free")) return false;

        // An empty or missing list matches every language; otherwise both sides go through
        // NormalizeLanguage before comparing.
        if (item.Languages is { Count: > 0 } languages &&
            !languages.Any(l => ManagedConfigFiles.NormalizeLanguage(l) == ManagedConfigFiles.NormalizeLanguage(context.Language)))
            return false;

        if (item.Platforms is { Count: > 0 } platforms &&
            !platforms.Any(p => Normalize(p) == context.Platform))
            return false;

        // A bound of zero or less is treated as unset, and both bounds are inclusive.
        if (item.MinVersionCode is { } minVersion && minVersion > 0 && context.VersionCode < minVersion) return false;
        if (item.MaxVersionCode is { } maxVersion && maxVersion > 0 && context.VersionCode > maxVersion) return false;

        // A blank start or end leaves the window open on that side, but an unparseable one rejects
        // the item. The window includes start and excludes end.
        if (!TryParseTime(item.StartAt, out var start) || !TryParseTime(item.EndAt, out var end)) return false;
        if (start != null && context.Now < start) return false;
        if (end != null && context.Now >= end) return false;

        return true;
    }

    private static PromoView? Resolve(PromoItem item, string language)
    {
        var chinese = ManagedConfigFiles.NormalizeLanguage(language) == "zh";
        var localized = Localized(item, language);

        var title = Pick(chinese, localized?.Title, item.Title, item.TitleEnglish);
        var image = Pick(chinese, localized?.Image, item.Image, item.ImageEnglish);

        // A non-https image is dropped rather than rejecting the item, so the item can still show
        // as text only; it is rejected only when title and image are both empty.
        if (image.Length > 0 && !IsSafeUrl(image)) image = "";
        if (title.Length == 0 && image.Length == 0) return null;

        var action = Normalize(item.Action, ActionUrl);
        var url = item.Url?.Trim() ?? "";
        // A url action needs a valid https Url, premium needs none, and any other action rejects
        // the item.
        if (action == ActionUrl ? !IsSafeUrl(url) : action != ActionPremium) return null;

        var trigger = Normalize(item.Trigger, TriggerLaunch);
        if (trigger is not (TriggerLaunch or TriggerConnect)) return null;

        // The url is cleared for non-url actions. Defaults, then clamps: position 2 (0–500), close
        // after 3 s (0–10), 1 show per day (1–20), 120 minutes between repeats (0–10080, one
        // week).
        return new PromoView(
            item.Id.Trim(),
            Normalize(item.Placement, PlacementHome),
            title,
            Pick(chinese, localized?.Text, item.Text, item.TextEnglish),
            image,
            Pick(chinese, localized?.Cta, item.Cta, item.CtaEnglish),
            action,
            action == ActionUrl ? url : "")
        {
            Position = Math.Clamp(item.Position ?? 2, 0, 500),
            Trigger = trigger,
            CloseAfterSeconds = Math.Clamp(item.CloseAfterSeconds ?? 3, 0, 10),
            MaxPerDay = Math.Clamp(item.MaxPerDay ?? 1, 1, 20),
            MinIntervalMinutes = Math.Clamp(item.MinIntervalMinutes ?? 120, 0, 10080),
            GapAfterAnyMinutes = Math.Clamp(item.GapAfterAnyMinutes ?? DefaultGapAfterAnyMinutes, 0, 1440),
        };
    }

    /// <summary>
    /// All three checks must pass: the gap since any interstitial, the daily cap and this item's
    /// interval. A stored time later than now does not block. Example: with a one-minute gap and
    /// the last interstitial 30 s ago, 30000 &lt; 60000, so the promo is refused.
    /// </summary>
    public static bool FrequencyAllows(PromoView promo, PromoShown? shown, long lastAnyMillis, DateTimeOffset now)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        if (lastAnyMillis > 0 && nowMs - lastAnyMillis < (long)promo.GapAfterAnyMinutes * 60_000 &&
            nowMs >= lastAnyMillis)
            return false;

        if (shown == null) return true;

        // A count stored under any other day does not cap today.
        var today = now.ToString("yyyy-MM-dd");
        if (shown.Day == today && shown.Count >= promo.MaxPerDay) return false;

        return nowMs < shown.LastMillis || nowMs - shown.LastMillis >= (long)promo.MinIntervalMinutes * 60_000;
    }

    /// <summary>
    /// Requires an absolute https URL with a host, with the untrimmed input at most 2048
    /// characters.
    /// </summary>
    public static bool IsSafeUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps &&
           uri.Host.Length > 0 &&
           url!.Length <= 2048;

    /// <summary>
    /// The exact trimmed tag is tried in a full pass before its normalized form, and keys are
    /// compared case-insensitively. Entries whose value is not an object are skipped.
    /// </summary>
    private static PromoLocalized? Localized(PromoItem item, string language)
    {
        if (item.I18n is not { ValueKind: JsonValueKind.Object } values) return null;

        var exact = (language ?? "").Trim();
        foreach (var candidate in new[] { exact, ManagedConfigFiles.NormalizeLanguage(exact) })
        {
            foreach (var property in values.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object ||
                    !string.Equals(property.Name.Trim(), candidate, StringComparison.OrdinalIgnoreCase))
                    continue;

                return new PromoLocalized
                {
                    Title = Str(property.Value, "title"),
                    Text = Str(property.Value, "text"),
                    Image = Str(property.Value, "image"),
                    Cta = Str(property.Value, "cta"),
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Missing or non-string fields give null, so Pick falls through to the item's own fields.
    /// </summary>
    private static string? Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Uses the localized value first, then the field for the active language, then the other
    /// language; blank values count as missing. Example: with chinese false, own null, zh "A" and
    /// en "  ", the English value trims to empty, so "A" is returned.
    /// </summary>
    private static string Pick(bool chinese, string? own, string? zh, string? en)
    {
        var explicitOwn = own?.Trim() ?? "";
        if (explicitOwn.Length > 0) return explicitOwn;
        var preferred = (chinese ? zh : en)?.Trim() ?? "";
        return preferred.Length > 0 ? preferred : ((chinese ? en : zh)?.Trim() ?? "");
    }

    private static string Normalize(string? value, string fallback = "")
        => value?.Trim().ToLowerInvariant() is { Length: > 0 } normalized ? normalized : fallback;

    /// <summary>
    /// Returns true with a null time for a blank value. A string without an offset is read as local
    /// time.
    /// </summary>
    private static bool TryParseTime(string? value, out DateTimeOffset? time)
    {
        time = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                out var parsed)) return false;
        time = parsed;
        return true;
    }
}
