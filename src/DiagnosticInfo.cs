/*
 * Describes one available diagnostic: its name, whether it is functional or stress, its category,
 * the device IDs it applies to, and a GUI flag.
 */
namespace Utilities;

public class DiagnosticInfo
{   
    public enum diagType
    {
        functional,
        stress
    }

    public string Name { get; set; }
    public diagType Type { get; set; }
    public string CategoryID { get; set; }
    public string Category { get; set; }
    public List<string> DeviceIDs { get; set; }
    public bool GUI { get; set; }

    /// <summary>
    /// DeviceIDs starts as an empty list and GUI as false.
    /// </summary>
    public DiagnosticInfo()
    {
        DeviceIDs = [];
        GUI = false;
    }
}
