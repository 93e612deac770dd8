// Stand-in for the RPC client library (Torritix.RPC.*, Torritix.Client.Framework.Security.Interfaces):
// a small replacement that hands the JSON-RPC work to StreamJsonRpc over a NamedPipeClientStream.
using System.Diagnostics;
using System.IO.Pipes;
using StreamJsonRpc;

namespace Torritix.Client.Framework.Security.Interfaces
{
    /// <summary>Checks the signature of the process at the other end of a pipe.</summary>
    public interface IFileSigningVerifier
    {
    }
}

namespace Torritix.RPC.Transport.Interfaces
{
    /// <summary>The client end of a transport: a connected stream.</summary>
    public interface ITransportClient
    {
        Task<Stream> ConnectAsync(CancellationToken token);
    }
}

namespace Torritix.RPC.Transport.Security
{
    using Torritix.Client.Framework.Security.Interfaces;

    public enum NamedPipeTransportSecurity
    {
        None,
        VerifyTechHubServer
    }

    public class PipeSecuritySettings(IFileSigningVerifier processVerifier, PipeSecurity pipeSecurity, NamedPipeTransportSecurity security)
    {
        public IFileSigningVerifier ProcessVerifier { get; } = processVerifier;
        public PipeSecurity PipeSecurity { get; } = pipeSecurity;
        public NamedPipeTransportSecurity Security { get; } = security;

        class CertIgnoreVerifier : IFileSigningVerifier
        {
        }

        /// <summary>A verifier that accepts the peer whatever its certificate.</summary>
        public static IFileSigningVerifier CreateProcessVerifier_CertIgnore() => new CertIgnoreVerifier();

        public static PipeSecurity CreateElevatedPipeSecurity() => new PipeSecurity();
    }
}

namespace Torritix.RPC.Transport
{
    using Torritix.RPC.Transport.Interfaces;
    using Torritix.RPC.Transport.Security;

    public class PipeClient(string pipeName, PipeSecuritySettings settings, TraceSource trace) : ITransportClient
    {
        public PipeSecuritySettings Settings { get; } = settings;

        public async Task<Stream> ConnectAsync(CancellationToken token)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(token);
            trace.TraceInformation("Connected to pipe " + pipeName);
            return pipe;
        }
    }
}

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>What a server calls on its clients: it names each interface it publishes.</summary>
    public interface IRpcClientCallbacks
    {
        void InterfacePublished(string interfaceFullName);
    }
}

namespace Torritix.RPC.Management.JsonRPC.Client
{
    using Torritix.RPC.Management.Interfaces;
    using Torritix.RPC.Transport.Interfaces;

    public class JsonRpcClientManagement(Guid clientId, string clientName, ITransportClient transport, TraceSource trace) : IRpcClientCallbacks, IDisposable
    {
        readonly CancellationTokenSource _cancel = new();
        JsonRpc? _rpc;

        public Guid ClientId { get; } = clientId;
        public string ClientName { get; } = clientName;

        /// <summary>Raised with the full name of each interface the server publishes.</summary>
        public event EventHandler<string>? InterfacePublishedEvent;
        public event EventHandler? RpcDisconnectedEvent;

        /// <summary>Connects in the background; the server's publications follow once connected.</summary>
        public void Start()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var rpc = new JsonRpc(await transport.ConnectAsync(_cancel.Token));
                    rpc.AddLocalRpcTarget<IRpcClientCallbacks>(this, null);
                    rpc.Disconnected += (s, e) => RpcDisconnectedEvent?.Invoke(this, EventArgs.Empty);
                    _rpc = rpc;
                    rpc.StartListening();
                }
                catch (Exception e)
                {
                    trace.TraceEvent(TraceEventType.Error, 0, ClientName + " could not connect: " + e.Message);
                }
            });
        }

        void IRpcClientCallbacks.InterfacePublished(string interfaceFullName) => InterfacePublishedEvent?.Invoke(this, interfaceFullName);

        /// <summary>A proxy of the published interface over the connection.</summary>
        public Task<object> GetInterfaceAsync(Type interfaceType) =>
            Task.FromResult(_rpc?.Attach(interfaceType) ?? throw new InvalidOperationException("Not connected"));

        public void Dispose()
        {
            _cancel.Cancel();
            _rpc?.Dispose();
        }
    }
}
