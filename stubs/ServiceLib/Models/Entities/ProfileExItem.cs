// Stand-in for the outside library ServiceLib: its server measurement entity.
using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>What is measured of a server: its last delay in milliseconds (-1 failed, 0 not tested).</summary>
[Serializable]
public class ProfileExItem
{
    [PrimaryKey]
    public string IndexId { get; set; } = "";
    public int Delay { get; set; }
}
