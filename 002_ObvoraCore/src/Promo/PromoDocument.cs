/*
 * Defines the JSON shape of a promo feed and the records built around it. PromoDocument and
 * PromoItem map each property to a fixed camelCase key for System.Text.Json, so renaming a C#
 * property leaves the wire format unchanged. PromoLocalized holds one set of title, text, image
 * and call-to-action strings. PromoContext carries the viewer's language, platform, entitlement,
 * version code and current time. PromoView is a display-ready item whose scheduling fields fall
 * back to fixed defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvora.Core.Promo;

public sealed class PromoDocument
{
    [JsonPropertyName("updatedAtMillis")]
    public long UpdatedAtMillis { get; set; }

    [JsonPropertyName("items")]
    public List<PromoItem> Items { get; set; }
}

public sealed class PromoItem
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("placement")]
    public string? Placement { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Each localizable field has a separate English counterpart under its own key, and these
    /// classes carry both values without choosing between them.
    /// </summary>
    [JsonPropertyName("titleEnglish")]
    public string? TitleEnglish { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("textEnglish")]
    public string? TextEnglish { get; set; }

    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("imageEnglish")]
    public string? ImageEnglish { get; set; }

    [JsonPropertyName("cta")]
    public string? Cta { get; set; }

    [JsonPropertyName("ctaEnglish")]
    public string? CtaEnglish { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement, so this type places no fixed shape on the i18n payload.
    /// </summary>
    [JsonPropertyName("i18n")]
    public JsonElement? I18n { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("audience")]
    public string? Audience { get; set; }

    /// <summary>
    /// Null means the key was absent, which stays distinct from an empty list after
    /// deserialization.
    /// </summary>
    [JsonPropertyName("languages")]
    public List<string>? Languages { get; set; }

    [JsonPropertyName("platforms")]
    public List<string>? Platforms { get; set; }

    /// <summary>
    /// Stored as unparsed strings, so no date format is checked at this point.
    /// </summary>
    [JsonPropertyName("startAt")]
    public string? StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public string? EndAt { get; set; }

    [JsonPropertyName("minVersionCode")]
    public int? MinVersionCode { get; set; }

    [JsonPropertyName("maxVersionCode")]
    public int? MaxVersionCode { get; set; }

    [JsonPropertyName("weight")]
    public int? Weight { get; set; }

    [JsonPropertyName("position")]
    public int? Position { get; set; }

    [JsonPropertyName("trigger")]
    public string? Trigger { get; set; }

    [JsonPropertyName("closeAfterSeconds")]
    public int? CloseAfterSeconds { get; set; }

    [JsonPropertyName("maxPerDay")]
    public int? MaxPerDay { get; set; }

    [JsonPropertyName("minIntervalMinutes")]
    public int? MinIntervalMinutes { get; set; }

    [JsonPropertyName("gapAfterAnyMinutes")]
    public int? GapAfterAnyMinutes { get; set; }
}

public sealed class PromoLocalized
{
    public string? Title { get; init; }
    public string? Text { get; init; }
    public string? Image { get; init; }
    public string? Cta { get; init; }
}

/// <summary>
/// A positional record, so two contexts with equal values compare equal.
/// </summary>
public sealed record PromoContext(
    string Language, string Platform, bool Entitled, int VersionCode, DateTimeOffset Now);

public sealed record PromoView(
    string Id,
    string Placement,
    string Title,
    string Text,
    string ImageUrl,
    string Cta,
    string Action,
    string Url)
{
    /// <summary>
    /// These defaults hold unless set with an initializer; a bare new PromoView(...) has position
    /// 2, closes after 3 seconds, shows at most once per day and waits 120 minutes between
    /// showings.
    /// </summary>
    public int Position { get; init; } = 2;
    public string Trigger { get; init; } = PromoPolicy.TriggerLaunch;
    public int CloseAfterSeconds { get; init; } = 3;
    public int MaxPerDay { get; init; } = 1;
    public int MinIntervalMinutes { get; init; } = 120;
    public int GapAfterAnyMinutes { get; init; } = PromoPolicy.DefaultGapAfterAnyMinutes;
}
