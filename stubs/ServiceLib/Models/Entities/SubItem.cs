// Stand-in for the outside library ServiceLib: its subscription (server group) entity.
using SQLite;

namespace ServiceLib.Models.Entities;

[Serializable]
public class SubItem
{
    [PrimaryKey]
    public string Id { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int AutoUpdateInterval { get; set; }
    public int Sort { get; set; }
}
