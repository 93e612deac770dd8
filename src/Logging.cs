/*
 * Appends messages, by default prefixed with a local timestamp and a tab, to a text log, and
 * writes to the Windows event log when that file write fails.
 */
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics;
using Torritix.RPC.Management.Interfaces;

namespace Utilities;

public class Logging
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string LogTimestamp;

    /// <summary>
    /// The default path has no extension. A null LogPath becomes an empty path, which makes
    /// StreamWriter throw, so the error goes to the event log instead.
    /// </summary>
    public static void WriteToLogFile(string ErrMsg, string LogPath = "C:\\Logs\\IDIAG_Log", bool EnableTS = true)
    {
        try
        {
            LogTimestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            using StreamWriter Writer = new StreamWriter(LogPath ?? "", true);
            if (EnableTS)
            {
                Writer.WriteLine(LogTimestamp + "\t" + ErrMsg);
            }
            else
            {
                Writer.WriteLine(ErrMsg);
            }
            Writer.Flush();
            Writer.Close();
        }
        catch (Exception ex)
        {
            Logging.WriteToEventLog("IDIAG", "Logging.WriteToLogFile", "Error: " + ex.ToString(), EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Creating a missing source needs administrative rights, and a failure here is not caught, so
    /// it also escapes from WriteToLogFile's catch.
    /// </summary>
    public static void WriteToEventLog(string Log, string Source, string message, EventLogEntryType level)
    {
        if (!EventLog.SourceExists(Source))
            EventLog.CreateEventSource(Source, Log);
        EventLog.WriteEntry(Source, message, level);
    }
}
