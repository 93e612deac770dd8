// Runs one job of the Utilities library and prints what it returned, or the message of what it threw.
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using UIEngine;
using Utilities;

try
{
    // The job name is args[0]; with no arguments, or too few for the chosen job, the
    // IndexOutOfRangeException is caught below and only its message is printed.
    switch (args[0])
    {
        case "log":
            // The path is args[1] and the message args[2]. Contains searches every argument, so a
            // "notimestamp" anywhere, even as the path or the message, turns the timestamp off.
            Logging.WriteToLogFile(args[2], args[1], !args.Contains("notimestamp"));
            Console.WriteLine("Written; a failure goes to the event log");
            break;
        case "symlink":
            // Any path that is not an existing directory becomes a FileInfo, including a path that
            // does not exist.
            FileSystemInfo info = Directory.Exists(args[1]) ? new DirectoryInfo(args[1]) : new FileInfo(args[1]);
            Console.WriteLine(new PathHelper().IsSymbolicLink(info));
            break;
        case "trusted":
            Console.WriteLine(FileHelper.IsTorritixTrustedBinary(args[1]));
            break;
        case "remote":
            int pid = int.Parse(args[1]);
            Console.WriteLine("Session " + RDPHelper.GetClientSessionid(pid) + ", remote: " + RDPHelper.IsRemoteSession(pid));
            break;
        case "thermals":
            // Each argument after the threshold is Type=reading, as in "CPU=85" or "KBD=none".
            // Enum.Parse is case-sensitive and throws on an unknown name, and an argument without
            // '=' throws at kv[1].
            var sensors = args.Skip(2).Select(a => a.Split('='))
                .Select(kv => (IThermal)new StubThermal((ThermalType)Enum.Parse(typeof(ThermalType), kv[0]), kv[1] == "none" ? null : double.Parse(kv[1])))
                .ToList();
            var test = new TemperatureThresholdTest(new StubPlatformServices(sensors));
            var (stats, status) = test.CheckTemperatureThreshold(test.GetThermals(), int.Parse(args[1]));
            foreach (var (thermal, reading) in stats)
                Console.WriteLine(thermal.Type + ": " + (reading?.CurrentTemp.ToString() ?? "no reading"));
            Console.WriteLine(status);
            break;
        case "uiengine":
            using (new UIEngineServer())
            {
                Console.WriteLine(StreamJsonRpcHandler.CreateStreamJsonRPCClientStream());
                Console.WriteLine("Proxy: " + (StreamJsonRpcHandler.GetStreamJsonRpcServerInterfaceProxy() is uiEngineServerInterfaces proxy ? proxy.GetType().Name : "none"));
            }
            // Waits a second so that the disconnect caused by disposing the server can reach the
            // handler before the proxy is read again.
            Thread.Sleep(1000);
            Console.WriteLine("Proxy after the UI engine stopped: " + (StreamJsonRpcHandler.GetStreamJsonRpcServerInterfaceProxy()?.GetType().Name ?? "none"));
            StreamJsonRpcHandler.CloseStreamJsonRpcClientStream();
            break;
        default:
            Console.WriteLine("Unknown job " + args[0]);
            break;
    }
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
}
