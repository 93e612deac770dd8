/*
 * Keeps one process-wide JSON-RPC client over the iDiagsUIEnginePipe named pipe and exposes the
 * server's published UI engine interface as a proxy. CreateStreamJsonRPCClientStream builds the
 * pipe client with its security settings, attaches the publish and disconnect handlers and starts
 * the client. It then waits up to five seconds for the publish handler to get the proxy and signal
 * the event. GetStreamJsonRpcServerInterfaceProxy returns that proxy, which is null before it is
 * published and after a disconnect or CloseStreamJsonRpcClientStream, since both dispose the
 * client and clear the static fields.
 */
using UIEngine;
using System.Threading;
using System.Diagnostics;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Client;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport.Security;
using Torritix.RPC.Transport;
using System.IO.Pipes;
using Torritix.Client.Framework.Security.Interfaces;

namespace Utilities;

public static class StreamJsonRpcHandler
{
    /// <summary>
    /// Fixed client identity passed with the client name to JsonRpcClientManagement.
    /// </summary>
    static readonly Guid _iDiagsClientId = new Guid("ACD4F2F9-019F-4954-BE2B-4D5465D709F6");
    static readonly string _iDiagsClientName = "iDiagSubAgentClient";
    static JsonRpcClientManagement _clientManagement;
    static uiEngineServerInterfaces _uiInterfaceProxy;
    /// <summary>
    /// Auto-reset: a successful wait consumes the signal, so a later create call waits for a new
    /// publish.
    /// </summary>
    static AutoResetEvent _serverInterfaceAvailableEvent = new AutoResetEvent(false);

    public static bool CreateStreamJsonRPCClientStream()
    {
        bool retVal = false;
        try
        {
            TraceSource trace = new TraceSource("iDiagSubAgent", SourceLevels.Error);
            string pipeName = "iDiagsUIEnginePipe";
            IFileSigningVerifier processVerifier = PipeSecuritySettings.CreateProcessVerifier_CertIgnore();
            PipeSecurity AdminPipeSecurity = PipeSecuritySettings.CreateElevatedPipeSecurity();
            NamedPipeTransportSecurity security = NamedPipeTransportSecurity.VerifyTechHubServer;
            PipeSecuritySettings clientPipeSecuritySettings = new PipeSecuritySettings(processVerifier, AdminPipeSecurity, security);
            PipeClient pipeClient = new PipeClient(pipeName, clientPipeSecuritySettings, trace);

            _clientManagement = new JsonRpcClientManagement(_iDiagsClientId, _iDiagsClientName, pipeClient, trace);
            // Handlers are attached before Start, so no event raised once the client starts goes
            // unhandled.
            _clientManagement.InterfacePublishedEvent += ClientManagementInterfacePublishedEvent;
            _clientManagement.RpcDisconnectedEvent += ClientManagementRpcDisconnectedEvent;

            _clientManagement.Start();

            // Wait for server to publish interface
            if (_serverInterfaceAvailableEvent.WaitOne(5000))
            {
                retVal = true;
            }
            else
            {
                retVal = false;
            }
        }
        catch (Exception e)
        {
            // Any exception during setup is written to the console and reported as false.
            Console.WriteLine("Exception in CreateStreamJsonRPCClientStream: " + e.Message + " ");
        }
        return retVal;
    }

    private static void ClientManagementRpcDisconnectedEvent(object? sender, EventArgs e)
    {
        Console.WriteLine("Client received rpc disconnected event. ");
        if (_clientManagement != null)
        {
            Console.WriteLine("Initiate Client RPC Dispose.");
            _clientManagement.Dispose();
            _clientManagement = null;
            _uiInterfaceProxy = null;
        }
    }

    static void ClientManagementInterfacePublishedEvent(object sender, string e)
    {
        Console.WriteLine("Interface Name: " + e);
        // Only the uiEngineServerInterfaces name is acted on; other published interfaces are only
        // logged.
        if (typeof(uiEngineServerInterfaces).FullName.Equals(e))
        {
            Console.WriteLine("Interface Published by Server for iDiagSubAgentClient: " + e);
            // Blocks the event thread on the async fetch; if the result is not that interface, the
            // as-cast leaves the proxy null and the waiting event is not set.
            _uiInterfaceProxy = _clientManagement.GetInterfaceAsync(typeof(uiEngineServerInterfaces)).GetAwaiter().GetResult() as uiEngineServerInterfaces;
            if (_uiInterfaceProxy != null)
            {
                _serverInterfaceAvailableEvent.Set();
            }
        }
    }

    public static uiEngineServerInterfaces GetStreamJsonRpcServerInterfaceProxy()
    {
        return _uiInterfaceProxy;
    }

    /// <summary>
    /// A second call finds the client null and does nothing.
    /// </summary>
    public static void CloseStreamJsonRpcClientStream()
    {
        if (_clientManagement != null)
        {
            _clientManagement.Dispose();
            _clientManagement = null;
            _uiInterfaceProxy = null;
        }
    }
}
