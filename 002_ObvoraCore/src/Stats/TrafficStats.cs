namespace Obvora.Core.Stats;

/// <summary>Up and down traffic for one minute.</summary>
public sealed record TrafficMinute(long Minute, long Up, long Down);

/// <summary>Up and down traffic for one day.</summary>
public sealed record TrafficDay(string Day, long Up, long Down);
