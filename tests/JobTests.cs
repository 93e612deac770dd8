/*
 * Tests each Utilities job against temporary files, folders, environment variables and the stub
 * platform and UI engine. The logging and RDP tests set MONO_EVENTLOG_TYPE and MONO_REGISTRY_PATH,
 * which send Mono's event log and registry to fresh temporary folders. The symlink and signing
 * tests shell out to ln, openssl and osslsigncode through PathHelperTests.Run. The
 * StreamJsonRpcHandler tests need a UIEngineServer listening for a proxy to appear.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using UIEngine;
using Utilities;
using Xunit;

public class LoggingTests
{
    [Fact]
    public void WritesLinesWithAndWithoutTimestamp()
    {
        string path = Path.GetTempFileName();
        Logging.WriteToLogFile("first", path);
        Logging.WriteToLogFile("second", path, false);
        var lines = File.ReadAllLines(path);
        // The timestamped line is fourteen digits, a tab, then the message.
        Assert.Matches(new Regex(@"^\d{14}\tfirst$"), lines[0]);
        Assert.Equal("second", lines[1]);
    }

    [Fact]
    public void FailureGoesToEventLog()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        // The "missing" folder does not exist, so the write fails; WriteToLogFile does not throw,
        // and the test expects exactly one entry file under the IDIAG log in dir.
        Logging.WriteToLogFile("lost", Path.Combine(dir, "missing", "log"));
        string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "IDIAG")).Single());
        Assert.Contains("Source: Logging.WriteToLogFile", entry);
        Assert.Contains("DirectoryNotFoundException", entry);
    }
}

public class PathHelperTests
{
    [Fact]
    public void TellsSymbolicLinksFromPlainFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(dir, "folder"));
        File.WriteAllText(Path.Combine(dir, "file"), "");
        Run("ln", $"-s {dir}/file {dir}/filelink");
        Run("ln", $"-s {dir}/folder {dir}/folderlink");
        var helper = new PathHelper();
        Assert.True(helper.IsSymbolicLink(new FileInfo(Path.Combine(dir, "filelink"))));
        Assert.True(helper.IsSymbolicLink(new DirectoryInfo(Path.Combine(dir, "folderlink"))));
        Assert.False(helper.IsSymbolicLink(new FileInfo(Path.Combine(dir, "file"))));
    }

    /// <summary>
    /// Runs the tool directly rather than through a shell, waits for it and fails the test on any
    /// nonzero exit code.
    /// </summary>
    internal static void Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}

public class FileHelperTests
{
    [Fact]
    public void BinarySignedWithUnlistedCertificateIsNotTrusted()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        // Makes a self-signed certificate with an unencrypted key, valid for one day, whose
        // subject is not on any list the helper checks.
        PathHelperTests.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/key.pem -out {dir}/cert.pem -days 1 -subj /CN=Unlisted");
        // Signs a copy of the Utilities assembly itself, so the file is a real signed binary that
        // differs from a trusted one only in its certificate.
        PathHelperTests.Run("osslsigncode", $"sign -certs {dir}/cert.pem -key {dir}/key.pem -in {typeof(FileHelper).Assembly.Location} -out {dir}/signed.dll");
        Assert.False(FileHelper.IsTorritixTrustedBinary(Path.Combine(dir, "signed.dll")));
    }

    [Fact]
    public void FileWithoutCertificateThrows()
    {
        // A fresh temp file is empty and carries no signature; any exception type passes.
        Assert.ThrowsAny<Exception>(() => FileHelper.IsTorritixTrustedBinary(Path.GetTempFileName()));
    }
}

public class RDPHelperTests
{
    [Fact]
    public void RemoteSessionFollowsGlassSessionIdAndSsh()
    {
        // A fresh registry folder means GlassSessionId is absent at the start, and clearing
        // SSH_CONNECTION keeps an SSH login of the test runner from counting as remote.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
        int pid = Process.GetCurrentProcess().Id;
        Assert.False(RDPHelper.IsRemoteSession(0));
        Assert.False(RDPHelper.IsRemoteSession(pid));
        // A process id that does not exist gives session 0 rather than throwing.
        Assert.Equal(0, RDPHelper.GetClientSessionid(int.MaxValue));

        using var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
        // A GlassSessionId different from the process's session marks it remote; the test assumes
        // its own session is not 1.
        key.SetValue("GlassSessionId", 1);
        key.Flush();
        Assert.True(RDPHelper.IsRemoteSession(pid));
        key.SetValue("GlassSessionId", RDPHelper.GetClientSessionid(pid));
        key.Flush();
        Assert.False(RDPHelper.IsRemoteSession(pid));

        // SSH_CONNECTION alone makes the session remote even though GlassSessionId now matches;
        // the variable is cleared afterwards so other tests do not see it.
        Environment.SetEnvironmentVariable("SSH_CONNECTION", "127.0.0.1 1 127.0.0.1 22");
        Assert.True(RDPHelper.IsRemoteSession(pid));
        Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
    }
}

public class TemperatureThresholdTestTests
{
    [Fact]
    public void KeepsFourKindsAndCountsReadingAtThreshold()
    {
        var test = new TemperatureThresholdTest(new StubPlatformServices(
            [new StubThermal(ThermalType.CPU, 79), new StubThermal(ThermalType.GPU, 95), new StubThermal(ThermalType.SKIN, 80),
             new StubThermal(ThermalType.INLET, 20), new StubThermal(ThermalType.KBD, null)]));
        var thermals = test.GetThermals();
        // GPU is dropped while the other four keep their input order.
        Assert.Equal([ThermalType.CPU, ThermalType.SKIN, ThermalType.INLET, ThermalType.KBD], thermals.Select(t => t.Type));
        // SKIN reads exactly 80, so the threshold counts as reached at 80; at 81 none of 79, 80,
        // 20 or no reading reaches it.
        Assert.True(test.CheckTemperatureThreshold(thermals, 80).TemperatureThresholdStatus);
        Assert.False(test.CheckTemperatureThreshold(thermals, 81).TemperatureThresholdStatus);
    }

    [Fact]
    public void NoReadingNeverSetsStatusAndFailedEnumerationGivesNull()
    {
        // The null enumeration only affects GetThermals; CheckTemperatureThreshold works on the
        // list it is given, and a sensor with no reading stays in the stats but never sets the
        // status, even at threshold 0.
        var (stats, status) = new TemperatureThresholdTest(new StubPlatformServices(null)).CheckTemperatureThreshold([new StubThermal(ThermalType.CPU, null)], 0);
        Assert.False(status);
        Assert.Null(Assert.Single(stats).temperatureInfo);
        Assert.Null(new TemperatureThresholdTest(new StubPlatformServices(null)).GetThermals());
    }
}

public class StreamJsonRpcHandlerTests
{
    [Fact]
    public void GetsProxyAndDropsItOnDisconnect()
    {
        using (new UIEngineServer())
        {
            Assert.True(StreamJsonRpcHandler.CreateStreamJsonRPCClientStream());
            Assert.NotNull(StreamJsonRpcHandler.GetStreamJsonRpcServerInterfaceProxy());
        }
        // Polls for up to 50 times 100 ms, five seconds, for the proxy to drop after the server is
        // disposed.
        for (int i = 0; i < 50 && StreamJsonRpcHandler.GetStreamJsonRpcServerInterfaceProxy() != null; i++)
            Thread.Sleep(100);
        Assert.Null(StreamJsonRpcHandler.GetStreamJsonRpcServerInterfaceProxy());
        // The handler is static, so each test closes its stream before finishing.
        StreamJsonRpcHandler.CloseStreamJsonRpcClientStream();
    }

    [Fact]
    public void CreateFailsWithNothingListening()
    {
        Assert.False(StreamJsonRpcHandler.CreateStreamJsonRPCClientStream());
        StreamJsonRpcHandler.CloseStreamJsonRpcClientStream();
    }
}
