namespace v2rayN.Desktop.Views;

/// <summary>How a promo card is laid out: a banner with a full-width image, or a feed row with a thumbnail.</summary>
public enum PromoCardStyle
{
    Banner,
    Feed,
}
