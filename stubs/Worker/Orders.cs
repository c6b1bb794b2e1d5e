// Stand-in for the Worker's order desk: creates orders for the plans of data/catalog.json and
// rate-limits a device's burst of orders. Nothing is ever paid, so no order has a code.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Worker;

/// <summary>
/// Create checks the product and channel of "order:PRODUCT:CHANNEL" against the catalog file, which
/// it reads again on every call. It allows at most two orders per device within a minute and keeps
/// them in memory, and Accounts finds them through Of and Bind.
/// </summary>
internal sealed class Orders
{
    public const int BurstLimit = 2;
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(1);
    private const string OrderAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789";

    public sealed record Order(string OrderNo, string DeviceId, string ProductId, string Channel, string AmountCny, DateTimeOffset CreatedAt)
    {
        public string? Email { get; set; }

        public object Row() => new
        {
            orderNo = OrderNo, productId = ProductId, amountCny = AmountCny, channel = Channel, status = "pending",
            createdAtMillis = CreatedAt.ToUnixTimeMilliseconds(), canRevealCode = false,
        };
    }

    private readonly Lock _gate = new();
    private readonly List<Order> _orders = [];

    /// <summary>signedField is "order:PRODUCT:CHANNEL", as the program signs it.</summary>
    public IResult Create(string deviceId, string signedField, string catalogPath, string payBase)
    {
        var parts = signedField.Split(':');
        var catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!;
        var plan = catalog["plans"]!.AsArray().FirstOrDefault(p => parts.Length == 3 && (string?)p!["productId"] == parts[1]);
        if (plan is null)
        {
            return Results.Json(new { error = "invalid_product" }, statusCode: 400);
        }
        if (!catalog["channels"]!.AsArray().Any(c => (string?)c == parts[2]))
        {
            return Results.Json(new { error = "invalid_channel" }, statusCode: 400);
        }
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var recent = _orders.Where(o => o.DeviceId == deviceId && now - o.CreatedAt < BurstWindow).ToList();
            if (recent.Count >= BurstLimit)
            {
                var retry = (int)Math.Ceiling((recent.Min(o => o.CreatedAt) + BurstWindow - now).TotalSeconds);
                return Results.Json(new { error = "order_rate_limited", retryAfterSeconds = Math.Max(1, retry) }, statusCode: 429);
            }
            var orderNo = "SR" + now.ToString("yyyyMMdd") + RandomNumberGenerator.GetString(OrderAlphabet, 10);
            var order = new Order(orderNo, deviceId, parts[1], parts[2], (string)plan["priceCny"]!, now);
            _orders.Add(order);
            Console.WriteLine($"order {orderNo}: {order.ProductId} via {order.Channel}, {order.AmountCny} CNY (unpaid)");
            return Results.Json(new { orderNo, payUrl = $"{payBase}/pay/{orderNo}", amountCny = order.AmountCny, payBases = new[] { payBase } });
        }
    }

    /// <summary>signedField is "order_status:ORDERNO". A known order stays unpaid, and without a signing key no verified status can be given.</summary>
    public IResult Status(string signedField)
    {
        var orderNo = signedField.StartsWith("order_status:", StringComparison.Ordinal) ? signedField["order_status:".Length..] : "";
        lock (_gate)
        {
            return _orders.Any(o => o.OrderNo == orderNo)
                ? Results.Json(new { error = "signed_verification_unavailable" }, statusCode: 409)
                : Results.Json(new { error = "unknown_order" }, statusCode: 404);
        }
    }

    /// <summary>Orders made on this device or bound to this email, newest first.</summary>
    public List<Order> Of(string deviceId, string? email)
    {
        lock (_gate)
        {
            return _orders.Where(o => o.DeviceId == deviceId || (email is not null && o.Email == email)).OrderByDescending(o => o.CreatedAt).ToList();
        }
    }

    public void Bind(string deviceId, string email)
    {
        lock (_gate)
        {
            foreach (var order in _orders.Where(o => o.DeviceId == deviceId))
            {
                order.Email = email;
            }
        }
    }
}
