/*
 * Checks NodeLinkInput.Parse. Trimming, blank lines and a byte-order mark are dropped and good
 * links are joined by newlines. A bad line empties the result and reports its line number, counted
 * from one with blank lines included. A hysteria2 link is reported with its line and type, and
 * blank input gives a null line.
 */
using Obvora.Core.Nodes;
using ServiceLib.Enums;

namespace Obvora.Tests.Core;

public class NodeLinkInputTests
{
    [Fact]
    public void Pasted_links_are_checked_whole_before_import()
    {
        var ok = NodeLinkInput.Parse("  " + Links.Vmess("A", 1) + "\n\n\uFEFF" + Links.Trojan("B", 2) + "  ");
        Assert.Equal((2, (int?)null), (ok.Count, ok.InvalidLine));
        Assert.Equal(Links.Vmess("A", 1) + "\n" + Links.Trojan("B", 2), ok.Links);

        // The bad line is number 3 because the blank line before it still counts.
        Assert.Equal(new NodeLinkInput("", 0, 3), NodeLinkInput.Parse(Links.Trojan("B", 2) + "\n\nnot a link"));
        Assert.Equal(new NodeLinkInput("", 0, 1, EConfigType.Hysteria2), NodeLinkInput.Parse("hysteria2://pw@127.0.0.1:443#h"));
        Assert.Equal(new NodeLinkInput("", 0, null), NodeLinkInput.Parse(" \n "));
    }
}
