// Stand-in for the internet discovery web service and its proxy, which can't be had here.
// One in-memory directory serves the whole process and every Proxy; requests and answers
// cross it as JSON text, and each call completes asynchronously, as a network call does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Base;

namespace Roon.ServiceProxies.DiscoveryService
{
/// <summary>
/// Calls the discovery service.
/// </summary>
public class Proxy
{
    private static readonly Dictionary<string, Device> __directory = new Dictionary<string, Device>();

    /// <summary>
    /// Stores each device under its id, replacing the one stored before.
    /// </summary>
    public async Task<Result> Register(RegisterRequest request)
    {
        await Task.Yield();
        lock (__directory)
        {
            foreach (var device in request.devices) __directory[device.deviceId] = Copy(device);
        }
        return new Result();
    }

    /// <summary>
    /// Drops the devices of those ids.
    /// </summary>
    public async Task<Result> Unregister(UnregisterRequest request)
    {
        await Task.Yield();
        lock (__directory)
        {
            foreach (var id in request.deviceIds) __directory.Remove(id);
        }
        return new Result();
    }

    /// <summary>
    /// The unexpired devices in any of the domains that offer any of the services.
    /// </summary>
    public async Task<Result<QueryResponse>> Query(QueryRequest request)
    {
        await Task.Yield();
        lock (__directory)
        {
            var devices = __directory.Values.Where(x => x.expiration > DateTime.UtcNow &&
                                                        x.domains.Intersect(request.domains).Any() &&
                                                        x.services.Any(s => request.serviceIds.Contains(s.serviceId)));
            return new Result<QueryResponse> { Value = new QueryResponse { devices = devices.Select(Copy).ToList() } };
        }
    }

    private static Device Copy(Device device) => Device.FromJson(JSON.JsonDecode(device.ToJson().ToOneLine()));
}

/// <summary>
/// The outcome of a call.
/// </summary>
public class Result
{
    /// <summary>
    /// What failed; null on success.
    /// </summary>
    public string Error;

    /// <summary>
    /// Whether the call succeeded.
    /// </summary>
    public bool IsSuccess => Error == null;

    public override string ToString() => Error ?? "success";
}

/// <summary>
/// The outcome of a call that answers a value.
/// </summary>
public class Result<T> : Result
{
    /// <summary>
    /// The answer, on success.
    /// </summary>
    public T Value;
}

/// <summary>
/// A device with its services, as announced.
/// </summary>
public class Device
{
    public string deviceId;
    public IList<string> domains = new List<string>();
    public JDictionary properties = new JDictionary();
    public IList<Service> services = new List<Service>();
    public DateTime expiration;

    /// <summary>
    /// The device as a JSON object.
    /// </summary>
    public JDictionary ToJson()
    {
        return new JDictionary
        {
            ["deviceId"] = deviceId,
            ["domains"] = domains.ToList<object>(),
            ["properties"] = properties,
            ["services"] = services.Select(x => (object)x.ToJson()).ToList(),
            ["expiration"] = expiration.ToString("o", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// A new device from a JSON object.
    /// </summary>
    public static Device FromJson(object json)
    {
        var j = (JDictionary)json;
        return new Device
        {
            deviceId = (string)j["deviceId"],
            domains = Strings(j["domains"]),
            properties = (JDictionary)j["properties"],
            services = ((IEnumerable<object>)j["services"]).Select(Service.FromJson).ToList(),
            expiration = DateTime.Parse((string)j["expiration"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }

    internal static IList<string> Strings(object json) => ((IEnumerable<object>)json).Cast<string>().ToList();
}

/// <summary>
/// A service of a device and where it is reached.
/// </summary>
public class Service
{
    public string serviceId;
    public IList<string> localEndpoints = new List<string>();
    public IList<string> publicEndpoints = new List<string>();
    public JDictionary properties = new JDictionary();

    /// <summary>
    /// The service as a JSON object.
    /// </summary>
    public JDictionary ToJson()
    {
        return new JDictionary
        {
            ["serviceId"] = serviceId,
            ["localEndpoints"] = localEndpoints.ToList<object>(),
            ["publicEndpoints"] = publicEndpoints.ToList<object>(),
            ["properties"] = properties,
        };
    }

    /// <summary>
    /// A new service from a JSON object.
    /// </summary>
    public static Service FromJson(object json)
    {
        var j = (JDictionary)json;
        return new Service
        {
            serviceId = (string)j["serviceId"],
            localEndpoints = Device.Strings(j["localEndpoints"]),
            publicEndpoints = Device.Strings(j["publicEndpoints"]),
            properties = (JDictionary)j["properties"],
        };
    }
}

/// <summary>
/// Announces devices.
/// </summary>
public class RegisterRequest
{
    public IList<Device> devices;
}

/// <summary>
/// Withdraws devices.
/// </summary>
public class UnregisterRequest
{
    public IList<string> deviceIds;
}

/// <summary>
/// Asks for the devices that offer any of the services in any of the domains.
/// </summary>
public class QueryRequest
{
    public IList<string> serviceIds;
    public IList<string> domains;
}

/// <summary>
/// The devices found.
/// </summary>
public class QueryResponse
{
    public IList<Device> devices = new List<Device>();

    /// <summary>
    /// The response as a JSON object.
    /// </summary>
    public JDictionary ToJson()
    {
        return new JDictionary { ["devices"] = devices.Select(x => (object)x.ToJson()).ToList() };
    }

    /// <summary>
    /// A new response from a JSON object.
    /// </summary>
    public static QueryResponse FromJson(object json)
    {
        return new QueryResponse { devices = ((IEnumerable<object>)((JDictionary)json)["devices"]).Select(Device.FromJson).ToList() };
    }
}
}
