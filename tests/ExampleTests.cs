/*
 * Runs the built example as a child dotnet process and checks its standard output. With the debug
 * switch, the output must hold the log lines of registering, finding and unregistering, and the
 * found count. With discovery turned off by switch or by setting, there must be no such log lines
 * and a count of 0. RunExample collects all output and requires exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

using Base;
using Xunit;

namespace Eldelin.Tests
{
// Runs the example, whose process switches and bits.json reach the library as they are.
public class ExampleTests
{
    [Fact]
    public void Example_WithDebug_AnnouncesLogsFindsAndWithdraws()
    {
        var output = RunExample(AppContext.BaseDirectory, "-inetdiscoverydebug");

        Assert.Contains("[inetdiscovery] registered 1 devices, 2 services", output);
        Assert.Contains("[inetdiscovery]     got device deviceid=example-core", output);
        Assert.Contains("[inetdiscovery]                with service: serviceid=example-web", output);
        // Each non-loopback address of this machine must appear as an expansion of the
        // __LOCALADDR__ placeholder that the example registers.
        foreach (var address in IPAddresses.GetAll().Where(x => !IPAddress.IsLoopback(x)))
        {
            Assert.Contains($"tcp://{address}:9100", output);
        }
        Assert.Contains("1 devices found", output);
        Assert.Contains("[inetdiscovery] unregistered 1 devices", output);
    }

    [Fact]
    public void Off_BySwitchOrSetting_NothingAnnouncedOrQueried()
    {
        // Bits reads bits.json from the program's own folder. The example binaries are therefore
        // copied to a temporary folder, so the off setting applies to that one run only.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "Eldelin.dll" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
        }
        File.WriteAllText(Path.Combine(folder, "bits.json"), "{ \"roon.internet_discovery.enabled\": false }");

        // The first run turns discovery off by switch in the build folder, the second by setting
        // in the copy.
        foreach (var output in new[] { RunExample(AppContext.BaseDirectory, "-nointernetdiscovery"), RunExample(folder) })
        {
            Assert.DoesNotContain("[inetdiscovery]", output);
            Assert.Contains("0 devices found", output);
        }
        Directory.Delete(folder, true);
    }

    private static string RunExample(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(folder, "Example.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using (var process = Process.Start(start))
        {
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
}
