/*
 * Decides whether the caller is in a remote desktop session. IsRemoteSession first checks the
 * system metric. It then compares a session ID with the GlassSessionId value under the Terminal
 * Server registry key and counts a mismatch as remote. That ID comes from the current process or,
 * when that is session 0, from the given process. Any exception, missing key or missing value
 * yields false.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace Utilities;

public class RDPHelper
{

    static readonly string TERMINAL_SERVER_KEY = @"SYSTEM\CurrentControlSet\Control\Terminal Server\";
    static readonly string GLASS_SESSION_ID = "GlassSessionId";

    public enum SystemMetric
    {
        /// <summary>
        /// With this index, GetSystemMetrics returns non-zero when the calling process runs in a
        /// remote session.
        /// </summary>
        SM_REMOTESESSION = 0x1000,
    }

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int GetSystemMetrics(SystemMetric smIndex);

    /// <summary>
    /// Returns 0 when the process does not exist or cannot be read, the same value as session 0, so
    /// callers cannot tell the two apart.
    /// </summary>
    public static int GetClientSessionid(int ProcessID)
    {
        try
        {
            return Process.GetProcessById(ProcessID).SessionId;
        }
        catch (Exception e)
        {
            Console.WriteLine("ProcessID is not running: " + e.Message + ".");
            return 0;
        }
    }

    // Checks if environment is remote session.
    public static bool IsRemoteSession(int ProcessID)
    {
        try
        {
            // Process IDs 0 and -1 mean no client, so they get false before any system query.
            if (ProcessID == 0 || ProcessID == -1)
                return false;
            if (GetSystemMetrics(SystemMetric.SM_REMOTESESSION) != 0)
                return true;
            int currentSessionId = Process.GetCurrentProcess().SessionId;
            // A process in session 0 uses the given process's session instead. Example: current
            // session 0, client session 2 and GlassSessionId 1 give 2 != 1, so the result is true.
            if (currentSessionId == 0)
                currentSessionId = GetClientSessionid(ProcessID);
            if (currentSessionId >= 0)
            {
                using (var rKey = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY))
                {
                    if (rKey != null)
                    {
                        var value = rKey.GetValue(GLASS_SESSION_ID);
                        if (value != null)
                        {
                            int glassSessionId = Convert.ToInt32(value);
                            return (currentSessionId != glassSessionId);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("IsRemoteSession exception: " + e.Message + ".");
        }
        return false;
    }
}
