/*
 * Holds a named run request that maps each diagnostic to a list of strings, with a sequential
 * flag, and the per-device outcome record of a run with start, finish, result and failure reason.
 */
namespace Utilities;

public class DiagnosticScript
{
    public string ScriptName { get; set; }
    public string Requester { get; set; }
    /// <summary>
    /// DiagnosticInfo defines no Equals or GetHashCode, so these keys compare by reference
    /// identity.
    /// </summary>
    public Dictionary<DiagnosticInfo, List<string>> Diagnostics { get; set; }
    public bool Sequential { get; set; }

    public DiagnosticScript()
    {
        Diagnostics = [];
    }
}

public class DiagnosticResult
{
    public DiagnosticInfo Diagnostic { get; set; }
    public DateTime Start { get; set; }
    public DateTime Finish { get; set; }
    public string DeviceID { get; set; }
    public Utilities.DIAGRESULT Result { get; set; }
    public string FailReason { get; set; }
}
