using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Base;
using Roon.ServiceProxies.DiscoveryService;

namespace Eldelin
{
/// <summary>
/// Use this to register a device and services for that device.  Usage:
///
/// 1) Create a registration:  var reg = InternetDiscovery.Registration;
/// 2) Call reg.AddOrUpdateDevice to add one or multiple devices
/// 3) Call reg.AddOrUpdateService to add any services for a device
/// 4) Periodically call reg.Refresh() to update the local and external ip addresses
/// 5) Call reg.Dispose() to stop periodic refreshes
/// </summary>
public class InternetDiscoveryRegistration : IDisposable
{
    public InternetDiscoveryRegistration()
    {
        if (!InternetDiscovery.IsEnabled) return;
        PeriodicRefresh();
    }

    /// <summary>
    /// Explicitly refresh this registration.
    /// </summary>
    public void Refresh()
    {
        if (!InternetDiscovery.IsEnabled) return;
        Dirty();
    }

    /// <summary>
    /// Dispose the registration.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_isdisposed)
            {
                return;
            }
            _isdisposed = true;
        }
    }

    private TimeSpan RefreshInterval => TimeSpan.FromMinutes(bit_internet_discovery_refresh_interval_minutes.GetInt(120));
    private TimeSpan ExpirationTime => TimeSpan.FromMinutes(bit_internet_discovery_expiration_time_minutes.GetInt(480));
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(5);

    private readonly object _lock = new object();
    private readonly Proxy _proxy = new Proxy();
    private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
    private readonly HashSet<string> _lastdeviceids = new HashSet<string>();

    private bool _isdisposed;
    private int _debounce_seq;

    private Bit bit_internet_discovery_refresh_interval_minutes = Bits.Get("roon.internet_discovery.refresh_interval_minutes");
    private Bit bit_internet_discovery_expiration_time_minutes = Bits.Get("roon.internet_discovery.expiration_time_minutes");

    private void PeriodicRefresh()
    {
        if (!InternetDiscovery.IsEnabled) return;
        // Once disposed, no new cycle is scheduled. Timers already queued still fire once.
        if (_isdisposed) return;

        // register update timer, reschedule timer at completion.
        CallingThread.Current.AddOneShotTimer(RefreshInterval, () =>
        {
            Dirty();
            PeriodicRefresh();
        });
    }

    internal void Dirty()
    {
        if (!InternetDiscovery.IsEnabled) return;

        lock (_lock)
        {
            // debounce updates, since state can change rapidly
            var debounce_seq = ++_debounce_seq;
            // Each call replaces the sequence number, so only the timer from the most recent
            // Dirty() within the 5 second window runs an update. Earlier timers see a newer value
            // and do nothing, so a burst of changes gives one registration.
            CallingThread.Current.AddOneShotTimer(DebounceInterval, () =>
            {
                lock (_lock)
                {
                    // Comparison against the captured value is the only thing that stops
                    // superseded timers.
                    if (debounce_seq != _debounce_seq) return;
                    LOCKED_Update().Forget();
                }
            });
        }
    }

    private async Task LOCKED_Update()
    {
        if (!InternetDiscovery.IsEnabled) return;

        // register devices
        var devices = new List<Device>();
        var expiration = DateTime.UtcNow;

        var local_addrstrs = IPAddresses.GetAll()
                                        .Where(x => !System.Net.IPAddress.IsLoopback(x))
                                        .Select(x => x.ToString());

        foreach (var d in _devices.Values)
        {
            // Round-tripping through JSON gives a separate copy, so replacing placeholders in
            // localEndpoints below never rewrites the stored template. Later refreshes can then
            // expand it against the current addresses.
            var newdevice = Device.FromJson(d.ToJson());
            foreach (var service in newdevice.services)
            {
                var local_endpoints = new List<string>();

                foreach (var localep in service.localEndpoints)
                {
                    if (localep.Contains(InternetDiscovery.LocalAddrPlaceholder))
                    {
                        foreach (var a in local_addrstrs)
                        {
                            local_endpoints.Add(localep.Replace(InternetDiscovery.LocalAddrPlaceholder, a));
                        }
                    }
                    else
                    {
                        local_endpoints.Add(localep);
                    }
                }

                service.localEndpoints = local_endpoints;
            }
            // Devices with no services are left out of the request and out of deviceids. A device
            // that loses its last service is therefore unregistered below, just as if it had been
            // removed.
            if (newdevice.services.Count > 0)
            {
                // Expiration is the update time plus the configured expiration, 480 minutes by
                // default. This is longer than the 120 minute default refresh, so a device stays
                // listed between refreshes.
                newdevice.expiration = expiration + ExpirationTime;
                devices.Add(newdevice);
            }
        }

        if (devices.Count > 0)
        {
            var res = await _proxy.Register(new RegisterRequest() { devices = devices });
            if (!res.IsSuccess)
            {
                Log.WriteWarning($"[inetdiscovery] failed to register: {res}");
            }
            else
            {
                Log.WriteTrace($"[inetdiscovery] registered {devices.Count} devices, {devices.SelectMany(x => x.services).Count()} services");
            }
        }

        // The set of devices sent this round is compared with the set from the previous round. Any
        // id that has disappeared gets an explicit Unregister.
        var deviceids = devices.Select(x => x.deviceId).ToSet();
        var removed_deviceids = _lastdeviceids.Where(x => !deviceids.Contains(x)).ToList();
        if (removed_deviceids.Count > 0)
        {
            var res = await _proxy.Unregister(new UnregisterRequest() { deviceIds = removed_deviceids });
            if (!res.IsSuccess)
            {
                Log.WriteWarning($"[inetdiscovery] failed to unregister: {res}");
            }
            else
            {
                Log.WriteTrace($"[inetdiscovery] unregistered {removed_deviceids.Count} devices");
            }
        }

        // _lastdeviceids is replaced even when Register or Unregister failed, so a failed
        // unregister is not retried on the next update.
        _lastdeviceids.Clear();
        _lastdeviceids.AddAll(deviceids);
    }

    /// <summary>
    /// Add or update a device, e.g. a core with multiple services or a single service.
    /// </summary>
    /// <param name="device_id">ID of the device.</param>
    /// <param name="domains">List of Roon domains (e.g. "Roon:89A9F9C4")</param>
    public void AddOrUpdateDevice(string device_id, IList<string> domains, JDictionary properties = null)
    {
        if (!InternetDiscovery.IsEnabled) return;

        var domainsstr = string.Join("|", domains);
        Log.WriteTrace("[inetdiscovery] added device " + device_id + " in " + domainsstr);

        lock (_lock)
        {
            properties = properties ?? new JDictionary();
            if (_devices.TryGetValue(device_id, out var existing_device))
            {
                // Properties are compared by their one-line text form, and domains as sets, so
                // reordering domains alone does not trigger an update.
                if (existing_device.properties.ToOneLine() != properties.ToOneLine() ||
                    !existing_device.domains.ToSet().SetEquals(domains.ToSet()))
                {
                    existing_device.properties = properties;
                    existing_device.domains = domains;
                    // Dirty() only schedules a debounced update, so calling it while holding _lock
                    // does not run the update under this lock.
                    Dirty();
                }
            }
            else
            {
                _devices[device_id] = new Device
                {
                    deviceId = device_id,
                    domains = domains,
                    properties = properties,
                };
                Dirty();
            }
        }
    }

    /// <summary>
    /// Add or updates a service to the list of services in a device.
    /// </summary>
    /// <param name="device_id">device_id from a previously registered device.  Passing a device_id that is not already registered will result in an exception</param>
    /// <param name="service_id">ID of the service.</param>
    /// <param name="local_endpoints">list of local endpoints, e.g. tcp://1.2.3.4:5000 or http://1.2.3.4:5002/endpoint</param>
    /// <param name="public_endpoints">list of public endpoints (e.g. some routers support port forwarding).</param>
    public void AddOrUpdateService(string device_id, string service_id, IList<string> local_endpoints = null, IList<string> public_endpoints = null, JDictionary properties = null)
    {
        if (!InternetDiscovery.IsEnabled) return;
        Log.WriteTrace("[inetdiscovery] added service " + service_id + " for device " + device_id);

        lock (_lock)
        {
            if (!_devices.TryGetValue(device_id, out var device))
            {
                throw new KeyNotFoundException("device_id=" + device_id + " not found in devices list");
            }

            // Null lists and properties are normalised to empty ones before comparison. Passing
            // null is then treated the same as passing an empty list.
            local_endpoints = local_endpoints ?? new List<string>();
            public_endpoints = public_endpoints ?? new List<string>();
            properties = properties ?? new JDictionary();

            var existing_service = device.services.FirstOrDefault(x => x.serviceId == service_id);
            if (existing_service != null)
            {
                // Endpoints are compared as sets, so order and duplicates are ignored when
                // deciding whether to re-announce.
                if (existing_service.properties.ToOneLine() != properties.ToOneLine() ||
                    !existing_service.localEndpoints.ToSet().SetEquals(local_endpoints.ToSet()) ||
                    !existing_service.publicEndpoints.ToSet().SetEquals(public_endpoints.ToSet()))
                {
                    existing_service.properties = properties;
                    existing_service.localEndpoints = local_endpoints;
                    existing_service.publicEndpoints = public_endpoints;
                    Dirty();
                }
            }
            else
            {
                device.services.Add(new Service
                {
                    serviceId = service_id,
                    localEndpoints = local_endpoints,
                    publicEndpoints = public_endpoints,
                    properties = properties,
                });
                Dirty();
            }
        }
    }

    public void ForceUpdate(bool wait = true)
    {
        lock (_lock)
        {
            if (wait)
            {
                // With wait=true this blocks the caller until Register and Unregister complete,
                // all while _lock is held.
                LOCKED_Update().Wait();
            }
            else
            {
                LOCKED_Update().Forget();
            }
        }
    }

    /// <summary>
    /// Remove a device, even if it has subservices.
    /// </summary>
    /// <param name="device_id">device_id from a previously registered device.</param>
    public void RemoveDevice(string device_id)
    {
        if (!InternetDiscovery.IsEnabled) return;

        lock (_lock)
        {
            // Removing an id that is not present is silently ignored, yet an update is still
            // scheduled.
            _devices.Remove(device_id);
            Dirty();
        }
    }

    /// <summary>
    /// Remove a service from a device, e.g. core or endpoint.
    /// </summary>
    /// <param name="device_id">device_id from a previously registered device.  Passing a device_id that is not already registered will result in an exception</param>
    /// <param name="service_id">ID of the service to remove.</param>
    public void RemoveService(string device_id, string service_id)
    {
        if (!InternetDiscovery.IsEnabled) return;

        lock (_lock)
        {
            if (!_devices.TryGetValue(device_id, out var device))
            {
                throw new KeyNotFoundException("device_id=" + device_id + " not found in devices list");
            }

            var count = device.services.Count;
            // Every service with a matching id is removed. Dirty() runs only if the count actually
            // changed.
            device.services = device.services.Where(x => x.serviceId != service_id).ToList();

            if (device.services.Count != count)
            {
                Dirty();
            }
        }
    }
}

/// <summary>
/// Use this to query Roon Core services from a device.  Usage:
///
/// 1) Create a client: var cl = InternetDiscovery.Client;
/// 2) Query a service: cl.Query(serviceids, domains);
/// 3) DeviceFound event will report each device found
/// 4) Results typically shortly after creation of query
/// 5) Dispose the query when done
/// </summary>
public class InternetDiscoveryQuery : IDisposable
{
    internal InternetDiscoveryQuery(InternetDiscoveryClient client, IList<string> service_ids, IList<string> domains)
    {
        _client = client;
        _service_ids = service_ids;
        _domains = domains;

        if (!InternetDiscovery.IsEnabled) return;

        // The first query runs immediately, because a new Throttle has no previous run time.
        _throttle.Do(() =>
        {
            lock (_lock)
            {
                LOCKED_Query();
            }
        });
    }

    internal void Query()
    {
        if (!InternetDiscovery.IsEnabled) return;

        lock (_lock)
        {
            // Repeated refreshes within the throttle interval, 30 seconds by default, collapse
            // into at most one deferred query.
            _throttle.Do(() =>
            {
                lock (_lock)
                {
                    LOCKED_Query();
                }
            });
        }
    }

    /// <summary>
    /// The method is async void, so exceptions from the proxy call are not observed by any caller.
    /// The lock is taken only after the await, once the response is in.
    /// </summary>
    private async void LOCKED_Query()
    {
        var res = await _client._proxy.Query(new QueryRequest() { serviceIds = _service_ids, domains = _domains });

        var serviceidsstr = string.Join("|", _service_ids);
        var domainsstr = string.Join("|", _domains);

        lock (_lock)
        {
            // A result that arrives after Dispose is dropped, so no DeviceFound event fires for a
            // disposed query.
            if (_isdisposed) return;

            if (res.IsSuccess)
            {
                CacheResult(res.Value);
                FinishQuery(res.Value);
                return;
            }

            Log.WriteWarning($"[inetdiscovery] failed to query for services '{serviceidsstr}' in domains '{domainsstr}': {res}");

            // On failure, the last successful response for the same service and domain lists is
            // replayed if one was stored. Otherwise no event fires at all.
            if (TryLoadCacheResult(out var qr))
            {
                Log.WriteTrace($"[inetdiscovery] using cache for services '{serviceidsstr}' in domains '{domainsstr}'");
                FinishQuery(qr);
            }
        }
    }

    private void FinishQuery(QueryResponse qr)
    {
        var devices = qr.devices;

        // The result is stored again here, which also rewrites a cached result when that result is
        // being replayed.
        CacheResult(qr);

        if (Debug)
        {
            var serviceidsstr = string.Join("|", _service_ids);
            var domainsstr = string.Join("|", _domains);
            Log.WriteTrace($"[inetdiscovery] querying for services '{serviceidsstr}' in domains '{domainsstr}' => {devices.Count} devices");
        }

        foreach (var device_ in devices)
        {
            var device = new InternetDiscoveryDevice(device_);

            if (Debug)
            {
                Log.WriteTrace($"[inetdiscovery]     got device {device}");
                foreach (var service in device.Services)
                {
                    Log.WriteTrace($"[inetdiscovery]                with service: {service}");
                }
            }

            DeviceFoundEvent.Invoke(h => h.Invoke(this, device));
        }
    }

    private string CacheId
    {
        get
        {
            // Both lists are sorted before hashing, so the same services and domains in any order
            // share one cache entry.
            return Utils.StringSHA1(string.Join(",", _service_ids.OrderBy(x => x)) + "|" + string.Join(",", _domains.OrderBy(x => x)));
        }
    }

    private void CacheResult(QueryResponse qr)
    {
        var registry = new EldelinRegistry("Core", "inetqr_" + CacheId);
        registry.String = qr.ToJson().ToOneLine();
    }

    private bool TryLoadCacheResult(out QueryResponse qr)
    {
        try
        {
            var registry = new EldelinRegistry("Core", "inetqr_" + CacheId);
            if (registry.Exists)
            {
                qr = QueryResponse.FromJson(JSON.JsonDecode(registry.String));
                return true;
            }
        }
        catch
        {
        }

        qr = null;
        return false;
    }

    /// <summary>
    /// Event indicating a device has been found.  Services are included with the device.
    /// </summary>
    public event Action<InternetDiscoveryQuery, InternetDiscoveryDevice> DeviceFound
    {
        add
        {
            DeviceFoundEvent.Add(value);
        }
        remove
        {
            DeviceFoundEvent.Remove(value);
        }
    }

    private readonly InternetDiscoveryClient _client;
    private readonly object _lock = new object();
    private readonly IList<string> _service_ids;
    private readonly IList<string> _domains;
    private Throttle _throttle = new Throttle(TimeSpan.FromSeconds(Bits.Get("roon.app.internet_discovery_query_throttle_seconds").GetInt(30)));
    private bool _isdisposed;
    private bool Debug = EldelinCommandLine.Get("inetdiscoverydebug") != null;

    private CallingThreadEvent<Action<InternetDiscoveryQuery, InternetDiscoveryDevice>> DeviceFoundEvent;

    /// <summary>
    /// Destroy a query.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_isdisposed)
            {
                return;
            }
            _isdisposed = true;
        }
        // The query is removed from the client outside this query's lock, which avoids holding two
        // locks at once.
        _client.RemoveQuery(this);
    }
}

/// <summary>
/// Describes a device returned from a Query.
/// </summary>
public class InternetDiscoveryDevice
{
    internal InternetDiscoveryDevice(Device device)
    {
        _device = device;
        _services = device.services.Select(x => new InternetDiscoveryService(x)).ToList();
    }

    /// <summary>
    /// Id of device.
    /// </summary>
    public string DeviceId => _device.deviceId;

    /// <summary>
    /// Expiration time of the device.
    /// </summary>
    public DateTime Expiration => _device.expiration;

    /// <summary>
    /// List of domains.
    /// </summary>
    public IList<string> Domains => _device.domains;

    /// <summary>
    /// List of properties
    /// </summary>
    public JDictionary Properties => _device.properties;

    /// <summary>
    /// List of services available for this device.
    /// </summary>
    public IList<InternetDiscoveryService> Services => _services;

    public override string ToString()
    {
        var domainsstr = string.Join("|", Domains);
        return $"deviceid={DeviceId} expiration={Expiration} domains={domainsstr} props={Properties.ToOneLine()}";
    }

    private Device _device;
    private IList<InternetDiscoveryService> _services = new List<InternetDiscoveryService>();
}

/// <summary>
/// Describes a service returned from a Query.
/// </summary>
public class InternetDiscoveryService
{
    internal InternetDiscoveryService(Service service)
    {
        _service = service;
    }

    /// <summary>
    /// Id of service, e.g. "4EFC099D-EC37-4659-B661-83C64ED9D191".
    /// </summary>
    public string ServiceId => _service.serviceId;

    /// <summary>
    /// Endpoints on local network, e.g. "tcp://1.2.3.4:9100" or "http://1.2.3.4:9101/path/info"
    /// </summary>
    public IList<string> LocalEndpoints => _service.localEndpoints;

    /// <summary>
    /// Endpoints open to public, e.g. "tcp://1.2.3.4:9100" or "http://1.2.3.4:9101/path/info"
    /// </summary>
    public IList<string> PublicEndpoints => _service.publicEndpoints;

    /// <summary>
    /// List of properties
    /// </summary>
    public JDictionary Properties => _service.properties;

    public override string ToString()
    {
        var localeps = string.Join("|", LocalEndpoints);
        var publiceps = string.Join("|", PublicEndpoints);
        return $"serviceid={ServiceId} localeps={localeps} publiceps={publiceps} props={Properties.ToOneLine()}";
    }

    private Service _service;
}

/// <summary>
/// Use this to initialize client
/// </summary>
public class InternetDiscoveryClient
{
    /// <summary>
    /// Perform a Query.
    /// </summary>
    /// <param name="serviceids">List of services to query, e.g. { "4EFC099D-EC37-4659-B661-83C64ED9D191" }</param>
    /// <param name="domains">List of domains to query, e.g. { "Roon:56DF1682" }</param>
    /// <returns>A query object for retrieving the results of the query.</returns>
    public InternetDiscoveryQuery Query(IList<string> serviceids, IList<string> domains)
    {
        lock (_lock)
        {
            var query = new InternetDiscoveryQuery(this, serviceids, domains);
            _queries.Add(query);
            return query;
        }
    }

    internal void RemoveQuery(InternetDiscoveryQuery query)
    {
        lock (_lock)
        {
            _queries.Remove(query);
        }
    }

    /// <summary>
    /// Refresh the result of all queries, e.g. if the local ip address has changed
    /// </summary>
    public void Refresh()
    {
        List<InternetDiscoveryQuery> queries;
        lock (_lock)
        {
            // Queries are copied under the lock and re-run outside it, so a query disposed during
            // the loop does not modify the list being iterated.
            queries = _queries.ToList();
        }
        foreach (var query in queries)
        {
            query.Query();
        }
    }

    internal readonly Proxy _proxy = new Proxy();
    private readonly List<InternetDiscoveryQuery> _queries = new List<InternetDiscoveryQuery>();
    private readonly object _lock = new object();
}

/// <summary>
/// Helper class, restricts how often an action can be performed.
/// </summary>
class Throttle : IDisposable
{
    public Throttle(TimeSpan interval)
    {
        _interval = interval;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_isdisposed)
            {
                return;
            }
            _isdisposed = true;
        }
    }

    public void Do(Action cb)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // A call after the interval has passed runs at once. Otherwise at most one timer is
            // scheduled, for the time remaining in the interval. Any further calls while that
            // timer is pending are dropped, and only the first callback passed in runs.
            if (_last == null || now > _last + _interval)
            {
                _last = now;
                cb();
            }
            else
            {
                if (!_timerpending)
                {
                    _timerpending = true;
                    // Example: with a 30 second interval and a previous run 10 seconds ago, the
                    // deferred callback fires in 20 seconds.
                    CallingThread.Current.AddOneShotTimer(_last.Value + _interval - now, () =>
                    {
                        now = DateTime.UtcNow;
                        lock (_lock)
                        {
                            if (_isdisposed)
                            {
                                return;
                            }
                            _timerpending = false;
                            _last = now;
                        }

                        // The callback runs outside the throttle lock, so it may take its own
                        // locks without nesting inside this one.
                        cb();
                    });
                }
            }
        }
    }

    private readonly TimeSpan _interval;
    private DateTime? _last;
    private bool _timerpending;
    private bool _isdisposed;
    private readonly object _lock = new object();
}
}
