/*
 * Reads thermal sensors through the platform services and reports whether any reading reaches a
 * threshold. GetThermals keeps only CPU, inlet, keyboard and skin sensors from the WMI
 * enumeration. CheckTemperatureThreshold reads each sensor once and pairs it with its reading.
 */
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;

namespace Utilities
{
    public class TemperatureThresholdTest
    {
        readonly ICommonPlatformServices _cps;
        bool TemperatureThresholdStatus = false;

        // constructor
        public TemperatureThresholdTest(ICommonPlatformServices cps)
        {
            _cps = cps;
        }
        public List<IThermal> GetThermals()
        {

            List<IThermal> thermals = _cps.EnumerateThermals(SupportedDataRetrievalInterface.WMI);
            // Returns null rather than an empty list, so callers must check it before passing it
            // to CheckTemperatureThreshold.
            if (thermals == null)
                return null; //failed

            return [.. thermals.Where(t => t.Type is ThermalType.CPU or ThermalType.INLET or ThermalType.KBD or ThermalType.SKIN)];
        }

        public (List<(IThermal thermal, TemperatureInfo? temperatureInfo)> thermalStats, bool TemperatureThresholdStatus) CheckTemperatureThreshold(List<IThermal> thermals, int temperatureThreshold)
        {
            List<(IThermal thermal, TemperatureInfo? temperatureInfo)> thermalStats = new();
            // The flag is reset on each call, so it reflects only the latest list.
            TemperatureThresholdStatus = false;

            foreach (var thermal in thermals)
            {
                var temperature = thermal.GetCurrentTemperatureReading();

#pragma warning disable CS8629 // Nullable value type may be null.
                // A null reading compares as false and never sets the flag, but it is still
                // recorded. Example: with threshold 90 and readings 85 and 90, the flag becomes
                // true because 90 >= 90.
                if (temperature?.CurrentTemp >= temperatureThreshold)
#pragma warning restore CS8629 // Nullable value type may be null.
                {
                    TemperatureThresholdStatus = true;
                }

                thermalStats.Add((thermal, temperature));
            }

            return (thermalStats, TemperatureThresholdStatus);



        }
    }
}
