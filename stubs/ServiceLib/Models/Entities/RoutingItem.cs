// Stand-in for the outside library ServiceLib: its routing entity.
namespace ServiceLib.Models.Entities;

/// <summary>A routing choice: its rules, in the core's JSON rule format, sent to the outbound their tags name.</summary>
public class RoutingItem
{
    public string Id { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string RuleSet { get; set; } = "";
}
