/*
 * Announces a device named example-core with a control service and a web service in one domain,
 * then opens a query for both services on the default CallingThread loop. It waits up to 5 seconds
 * for the first found device, prints the count and withdraws the device. A ForceUpdate call
 * follows the announcement and again the withdrawal.
 */
using System;
using System.Threading;

using Base;

namespace Eldelin.Example
{
/// <summary>
/// Announces one device with two services, queries for them, prints what is found and
/// withdraws the device. Switches such as -nointernetdiscovery reach the library as they are.
/// </summary>
public static class Program
{
    private const string Domain = "Lab:1A2B3C4D";
    private const string ControlServiceId = "example-control";
    private const string WebServiceId = "example-web";

    public static int Main()
    {
        var registration = InternetDiscovery.Registration;
        registration.AddOrUpdateDevice("example-core", new[] { Domain }, new JDictionary { ["name"] = "Example core", ["version"] = 1 });
        registration.AddOrUpdateService("example-core", ControlServiceId, new[] { "tcp://__LOCALADDR__:9100" });
        registration.AddOrUpdateService("example-core", WebServiceId, new[] { "http://core.example.lan:9101/web" });
        registration.ForceUpdate();

        var found = 0;
        var first_found = new ManualResetEventSlim();
        // Main runs on no CallingThread, so Current here is the process's default loop, and the
        // query is opened on that loop's thread.
        CallingThread.Current.Post(() =>
        {
            var query = InternetDiscovery.Client.Query(new[] { ControlServiceId, WebServiceId }, new[] { Domain });
            query.DeviceFound += (q, device) =>
            {
                Console.WriteLine($"found device: {device}");
                foreach (var service in device.Services)
                {
                    Console.WriteLine($"    service: {service}");
                }
                // Counted atomically because Main reads the count from its own thread.
                Interlocked.Increment(ref found);
                first_found.Set();
            };
        });
        // The result of the wait is ignored. On a timeout Main goes on and prints the count as it
        // stands, 0 if nothing arrived.
        first_found.Wait(TimeSpan.FromSeconds(5));
        Console.WriteLine($"{found} devices found");

        registration.RemoveDevice("example-core");
        registration.ForceUpdate();
        return 0;
    }
}
}
