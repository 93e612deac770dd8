// Stand-in for the UI engine server: publishes uiEngineServerInterfaces on iDiagsUIEnginePipe to each
// client that connects, over StreamJsonRpc.
using System.IO.Pipes;
using StreamJsonRpc;
using Torritix.RPC.Management.Interfaces;

namespace UIEngine
{
    /// <summary>The interface the UI engine publishes to its clients.</summary>
    public interface uiEngineServerInterfaces
    {
    }

    public class UIEngineServer : uiEngineServerInterfaces, IDisposable
    {
        public const string PipeName = "iDiagsUIEnginePipe";
        readonly List<IDisposable> _open = [];
        bool _stopped;

        public UIEngineServer()
        {
            _ = Task.Run(AcceptAsync);
        }

        async Task AcceptAsync()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                lock (_open)
                {
                    if (_stopped)
                    {
                        pipe.Dispose();
                        return;
                    }
                    _open.Add(pipe);
                }
                try
                {
                    await pipe.WaitForConnectionAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                var rpc = JsonRpc.Attach(pipe, this);
                lock (_open)
                    _open.Add(rpc);
                await rpc.NotifyAsync(nameof(IRpcClientCallbacks.InterfacePublished), typeof(uiEngineServerInterfaces).FullName);
            }
        }

        /// <summary>Stops listening and ends every connection.</summary>
        public void Dispose()
        {
            lock (_open)
            {
                _stopped = true;
                _open.ForEach(open => open.Dispose());
            }
        }
    }
}
