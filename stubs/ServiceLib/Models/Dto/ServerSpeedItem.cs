// Stand-in for the outside library ServiceLib: its traffic speed sample.
namespace ServiceLib.Models.Dto;

/// <summary>Bytes per second through the proxy outbound since the last sample.</summary>
public class ServerSpeedItem
{
    public long ProxyUp { get; set; }
    public long ProxyDown { get; set; }
}
