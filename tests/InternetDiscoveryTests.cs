/*
 * Drives the shared registration and query client, reading results back by querying the directory
 * that every Proxy shares. The tests cover several cases: the debounced first announcement and its
 * expiration, a change from another thread while an update runs, changing and withdrawing, and
 * periodic and forced re-announcement. They also cover query results and their on-disk cache,
 * refresh throttling, and re-running on a network change. AnnouncedAfter and WaitUntil poll every
 * 100 ms until a deadline, and announcements are told apart by their expiration times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Base;
using Eldelin;
using Roon.ServiceProxies.DiscoveryService;
using Xunit;

// No thread limit: the tests block in ForceUpdate(), as callers do, while the library's
// continuations go to the thread pool.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace Eldelin.Tests
{
// bits.json beside the tests sets a refresh interval of 1 minute and a query throttle of 2 s.
// These tests share one registration and one client, so they run one after another.
public class InternetDiscoveryTests
{
    /// <summary>
    /// One registration serves every test, so each test uses its own device id and domain to keep
    /// results apart.
    /// </summary>
    private static readonly InternetDiscoveryRegistration __registration = InternetDiscovery.Registration;

    [Fact]
    public async Task Announce_RegistersAfterDebounceWithLocalAddressesExpanded()
    {
        var started = DateTime.UtcNow;
        __registration.AddOrUpdateDevice("announce-dev", new[] { "Test:announce" });
        __registration.AddOrUpdateService("announce-dev", "svc-announce", new[] { "tcp://__LOCALADDR__:9100", "tcp://core.lab:9200" });

        // Two seconds after the changes nothing is visible yet, because the announcement waits out
        // a debounce.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.Empty(await Find("svc-announce", "Test:announce"));

        var expiration = await AnnouncedAfter("svc-announce", "Test:announce", DateTime.MinValue, 15);
        // Expects the announcement about 5 s after the changes, with an expiration 480 minutes
        // later. If started is t and the announcement comes at t+5 s, the expiration minus 480
        // minutes is t+5 s, which lies inside t+4.9 s to now.
        Assert.InRange(expiration - TimeSpan.FromMinutes(480), started.AddSeconds(4.9), DateTime.UtcNow);
        // Order matters: each non-loopback address comes in the order GetAll gives it, then the
        // literal endpoint unchanged.
        var expected = IPAddresses.GetAll().Where(x => !IPAddress.IsLoopback(x)).Select(x => $"tcp://{x}:9100").Append("tcp://core.lab:9200");
        Assert.Equal(expected, (await Find("svc-announce", "Test:announce")).Single().services.Single().localEndpoints);
    }

    [Fact]
    public async Task Announce_ChangeFromAnotherThreadWhileDebouncedUpdateRuns_DoesNotFailIt()
    {
        var console = Console.Out;
        var log = new StringWriter();
        // Synchronized because the library and the loop may write log lines from other threads
        // while the test runs.
        Console.SetOut(TextWriter.Synchronized(log));
        try
        {
            // The debounced update goes through these services for a while, and the other device
            // is added from this thread in the meantime.
            __registration.AddOrUpdateDevice("busy-dev", new[] { "Test:busy" });
            // Ten thousand services make one debounced update take long enough for a change to
            // land while it runs.
            for (var i = 0; i < 10000; i++)
            {
                __registration.AddOrUpdateService("busy-dev", "svc-busy" + i, new[] { "tcp://__LOCALADDR__:9100" });
            }
            // The debounced update waits behind this on the loop and starts when the gate opens.
            var gate = new ManualResetEventSlim();
            // The test thread is no CallingThread, so Current is the default loop, and this blocks
            // that loop until the gate opens.
            CallingThread.Current.Post(() => gate.Wait());
            // 5.5 s passes the debounce of about 5 s, so the update is queued behind the gate.
            await Task.Delay(TimeSpan.FromSeconds(5.5));
            gate.Set();
            // Gives the released update a moment to start before the next change arrives from this
            // thread.
            await Task.Delay(20);
            __registration.AddOrUpdateDevice("busy-other", new[] { "Test:busy" });
            await AnnouncedAfter("svc-busy0", "Test:busy", DateTime.MinValue, 15);
        }
        finally
        {
            Console.SetOut(console);
            // Withdrawn in finally so a failure leaves no devices behind for later tests.
            __registration.RemoveDevice("busy-dev");
            __registration.RemoveDevice("busy-other");
            __registration.ForceUpdate();
        }
        // Any logged failure, whether from a loop action or from a forgotten task, would contain
        // this word.
        Assert.DoesNotContain("failed", log.ToString());
    }

    [Fact]
    public async Task ChangeAndWithdraw_ReannouncesAndUnregisters()
    {
        __registration.AddOrUpdateDevice("change-dev", new[] { "Test:change" });
        __registration.AddOrUpdateService("change-dev", "svc-change", new[] { "tcp://core.lab:1" });
        // Each Find follows a ForceUpdate directly and relies on it having sent the change.
        __registration.ForceUpdate();
        __registration.AddOrUpdateService("change-dev", "svc-change", new[] { "tcp://core.lab:2" });
        __registration.ForceUpdate();
        Assert.Equal(new[] { "tcp://core.lab:2" }, (await Find("svc-change", "Test:change")).Single().services.Single().localEndpoints);

        // Once the device offers no queried service, the directory's query leaves it out, although
        // the device stays registered.
        __registration.RemoveService("change-dev", "svc-change");
        __registration.ForceUpdate();
        Assert.Empty(await Find("svc-change", "Test:change"));

        __registration.AddOrUpdateService("change-dev", "svc-change", new[] { "tcp://core.lab:3" });
        __registration.ForceUpdate();
        Assert.Single(await Find("svc-change", "Test:change"));
        __registration.RemoveDevice("change-dev");
        __registration.ForceUpdate();
        Assert.Empty(await Find("svc-change", "Test:change"));

        // After RemoveDevice the id is unknown, so service calls on it throw.
        Assert.Throws<KeyNotFoundException>(() => __registration.AddOrUpdateService("change-dev", "svc-change"));
        Assert.Throws<KeyNotFoundException>(() => __registration.RemoveService("change-dev", "svc-change"));
    }

    [Fact]
    public async Task KeepAlive_AnnouncesAgainOnRefreshAndEachRefreshInterval()
    {
        __registration.AddOrUpdateDevice("alive-dev", new[] { "Test:alive" });
        __registration.AddOrUpdateService("alive-dev", "svc-alive", new[] { "tcp://core.lab:1" });
        // Each announcement sets a new, later expiration, and that is how the next one is
        // detected.
        var added = await AnnouncedAfter("svc-alive", "Test:alive", DateTime.MinValue, 15);

        __registration.Refresh();
        var refreshed = await AnnouncedAfter("svc-alive", "Test:alive", added, 15);

        // With no call at all, two announcements of the 1 minute cycle, each within a minute
        // and the debounce of the one before.
        var periodic = await AnnouncedAfter("svc-alive", "Test:alive", refreshed, 75);
        // 75 s allows for the 1 minute cycle plus the debounce.
        await AnnouncedAfter("svc-alive", "Test:alive", periodic, 75);
    }

    [Fact]
    public async Task Query_ReportsEachDeviceWithItsServicesAndCachesTheResult()
    {
        // A fresh value per run, so a cache left by an earlier run cannot pass the check at the
        // end.
        var run = Guid.NewGuid().ToString();
        __registration.AddOrUpdateDevice("query-dev", new[] { "Test:query" }, new JDictionary { ["run"] = run });
        __registration.AddOrUpdateService("query-dev", "svc-query", new[] { "tcp://core.lab:1" });
        // No local endpoints, only a public one.
        __registration.AddOrUpdateService("query-dev", "svc-other", null, new[] { "https://core.lab/other" });
        __registration.ForceUpdate();

        var found = new List<InternetDiscoveryDevice>();
        CallingThread.Current.Post(() =>
        {
            InternetDiscovery.Client.Query(new[] { "svc-query" }, new[] { "Test:query" }).DeviceFound += (q, d) => found.Add(d);
        });
        await WaitUntil(() => found.Count > 0);

        var device = Assert.Single(found);
        Assert.Equal(run, device.Properties["run"]);
        // The device comes with all its services in the order they were added, the unqueried one
        // included.
        Assert.Equal(new[] { "svc-query", "svc-other" }, device.Services.Select(x => x.ServiceId));
        Assert.Equal(new[] { "https://core.lab/other" }, device.Services[1].PublicEndpoints);
        // The result is expected to be cached on disk under a key built from the service ids and
        // domains joined by a bar, here svc-query|Test:query, hashed with SHA-1.
        Assert.Contains(run, new EldelinRegistry("Core", "inetqr_" + Utils.StringSHA1("svc-query|Test:query")).String);
    }

    [Fact]
    public async Task Refresh_RerunsOpenQueriesAtMostOncePerThrottleInterval()
    {
        __registration.AddOrUpdateDevice("requery-dev", new[] { "Test:requery" });
        __registration.AddOrUpdateService("requery-dev", "svc-requery", new[] { "tcp://core.lab:1" });
        __registration.ForceUpdate();

        int open_found = 0, disposed_found = 0;
        InternetDiscoveryQuery disposed = null;
        CallingThread.Current.Post(() =>
        {
            InternetDiscovery.Client.Query(new[] { "svc-requery" }, new[] { "Test:requery" }).DeviceFound += (q, d) => open_found++;
            // A second query for the same service and domain, disposed later to show that it stops
            // reporting.
            disposed = InternetDiscovery.Client.Query(new[] { "svc-requery" }, new[] { "Test:requery" });
            disposed.DeviceFound += (q, d) => disposed_found++;
        });
        await WaitUntil(() => open_found == 1 && disposed_found == 1);

        disposed.Dispose();
        // Three refreshes within the 2 s throttle re-run the open query once, so its count goes
        // from 1 to 2, not to 4.
        InternetDiscovery.Client.Refresh();
        InternetDiscovery.Client.Refresh();
        InternetDiscovery.Client.Refresh();
        // Four seconds cover the throttle interval with margin.
        await Task.Delay(TimeSpan.FromSeconds(4));
        Assert.Equal(2, open_found);
        Assert.Equal(1, disposed_found);
    }

    [Fact]
    public async Task NetworkChange_ReannouncesAndRequeries()
    {
        __registration.AddOrUpdateDevice("net-dev", new[] { "Test:net" });
        __registration.AddOrUpdateService("net-dev", "svc-net", new[] { "tcp://core.lab:1" });
        var added = await AnnouncedAfter("svc-net", "Test:net", DateTime.MinValue, 15);
        var found = 0;
        CallingThread.Current.Post(() =>
        {
            InternetDiscovery.Client.Query(new[] { "svc-net" }, new[] { "Test:net" }).DeviceFound += (q, d) => found++;
        });
        await WaitUntil(() => found == 1);

        // Adding an address to the loopback interface raises a network address change, which the
        // test expects to cause a re-announcement and a re-query. This needs the ip tool and the
        // right to change addresses.
        Ip("addr add 127.0.0.77/32 dev lo");
        try
        {
            await AnnouncedAfter("svc-net", "Test:net", added, 15);
            await WaitUntil(() => found == 2);
        }
        finally
        {
            // Removed in finally so the machine's addresses are restored even if the waits time
            // out.
            Ip("addr del 127.0.0.77/32 dev lo");
        }
    }

    private static void Ip(string args)
    {
        using (var p = Process.Start("ip", args))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    private static async Task<IList<Device>> Find(string service_id, string domain)
    {
        // A new Proxy reads the same static directory that the library registers into.
        var res = await new Proxy().Query(new QueryRequest { serviceIds = new[] { service_id }, domains = new[] { domain } });
        return res.Value.devices;
    }

    // The expiration of the announcement that follows the one that expires at 'after'.
    private static async Task<DateTime> AnnouncedAfter(string service_id, string domain, DateTime after, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var devices = await Find(service_id, domain);
            // Exactly one device with an expiration later than 'after' means a newer announcement
            // has arrived.
            if (devices.Count == 1 && devices[0].expiration > after) return devices[0].expiration;
            Assert.True(DateTime.UtcNow < end, $"not announced again within {seconds} s");
            await Task.Delay(100);
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Fifteen seconds, checked every 100 ms.
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(100);
        }
    }
}
}
