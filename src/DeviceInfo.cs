/*
 * Plain data holder describing one device by category, name and identifier.
 */
namespace Utilities;

public class DeviceInfo
{
    public string? CategoryID { get; set; }
    public string? Category { get; set; }
    public string? Name { get; set; }
    public string? Id { get; set; }
}
