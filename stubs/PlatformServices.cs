// Stand-in for the platform services (Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces), a
// device: its types with the members Utilities calls, and a plain stand-in that answers with the
// sensors and readings it was given.
namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public enum SupportedDataRetrievalInterface
    {
        WMI
    }

    public enum ThermalType
    {
        CPU,
        GPU,
        INLET,
        KBD,
        SKIN,
        BATTERY
    }

    public struct TemperatureInfo
    {
        public double CurrentTemp;
    }

    public interface IThermal
    {
        ThermalType Type { get; }
        TemperatureInfo? GetCurrentTemperatureReading();
    }

    public interface ICommonPlatformServices
    {
        List<IThermal> EnumerateThermals(SupportedDataRetrievalInterface dataRetrievalInterface);
    }

    /// <summary>A sensor with a fixed reading, or none.</summary>
    public class StubThermal(ThermalType type, double? reading) : IThermal
    {
        public ThermalType Type { get; } = type;

        public TemperatureInfo? GetCurrentTemperatureReading() =>
            reading is double temp ? new TemperatureInfo { CurrentTemp = temp } : null;
    }

    /// <summary>Answers with the sensors it was given; null stands for a failed enumeration.</summary>
    public class StubPlatformServices(List<IThermal>? thermals) : ICommonPlatformServices
    {
        public List<IThermal> EnumerateThermals(SupportedDataRetrievalInterface dataRetrievalInterface) => thermals!;
    }
}
