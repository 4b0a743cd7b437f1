/*
 * Settable spectating state: flags, the watched target's ID and name, whether that target is a
 * structure, and a location with coordinates.
 */
namespace MultiFarm.Core;

public sealed class SpectatorState
{
    public bool Active { get; set; }
    public bool Enabled { get; set; }
    public bool AutoSleep { get; set; }
    public bool ReturnHidden { get; set; }
    public long TargetId { get; set; }
    public string TargetName { get; set; } = "";
    public bool IsStructure { get; set; }
    public string Location { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
}
