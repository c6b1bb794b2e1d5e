// Stand-in for the outside library ServiceLib: its server list row model.
using ServiceLib.Models.Entities;

namespace ServiceLib.Models;

/// <summary>A server as the list shows it: with its measured delay and whether it is the selected one.</summary>
public class ProfileItemModel : ProfileItem
{
    public int Delay { get; set; }
    public bool IsActive { get; set; }
}
