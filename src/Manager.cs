/*
 * Declares the contracts shared by the diagnostic front end and back end. Both interfaces expose
 * the same device enumeration, diagnostic enumeration and script-run methods, and each diagnostic
 * module implements IIdm. RunScript returns one task per diagnostic and string pair, so callers
 * can await each result on its own, and one token cancels the whole run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{

    public enum DIAGRESULT
    {
        PASSED,
        FAILED,
        CANCELLED,
        WARNING
    }

    //This is ABI that frontend must implement.
    public interface IFrontEndHandler
    {
        List<Utilities.DeviceInfo> EnumerateDevices(bool Refresh = false);
        List<Utilities.DiagnosticInfo> EnumerateDiagnostics(bool Refresh = false);
        Dictionary<(Utilities.DiagnosticInfo, string), Task<DiagnosticResult>> RunScript(Utilities.DiagnosticScript script, CancellationToken token, ProgressUpdateDelegate? progressUpdate = null);
    }

    //This is ABI that backend must implement.
    public interface IDiagnosticManager
    {
        List<Utilities.DeviceInfo> EnumerateDevices(bool Refresh = false);
        List<Utilities.DiagnosticInfo> EnumerateDiagnostics(bool Refresh = false);
        Dictionary<(Utilities.DiagnosticInfo, string), Task<DiagnosticResult>> RunScript(Utilities.DiagnosticScript script, CancellationToken token, ProgressUpdateDelegate? progressUpdate = null);
    }

    /// <summary>
    /// IdmInfo is a struct holding list references, so its copies share the same DeviceIDs and
    /// DeviceNames lists.
    /// </summary>
    public struct IdmInfo
    {
        public string CategoryID;
        public string Category;
        public string DisplayName;
        public List<string> DeviceIDs;
        public List<string> DeviceNames;
    }

    /// <summary>
    /// The percentage is a plain int, and the delegate type sets no range on it.
    /// </summary>
    public delegate void ProgressUpdateDelegate(int percentage);

    public interface IIdm
    {
        string GetName();
        /// <summary>
        /// The bool returned by Run and the value from GetResult are separate ways to read a
        /// module's outcome.
        /// </summary>
        bool Run(string test, string args, CancellationToken token);
        void Cleanup();

        void RegisterProgressUpdateCallback(ProgressUpdateDelegate progressUpdate);

        List<Utilities.DiagnosticInfo> GetDiagnostics(bool Refresh = false);

        IEnumerable<IdmInfo> GetDeviceInfo(bool Refresh = false);
        DIAGRESULT GetResult();

    }
}
