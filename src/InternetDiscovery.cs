/*
 * Lazily creates one shared registration and one shared client, each built on first access under a
 * single lock. Each property first runs a one-time setup that reads whether the feature is
 * enabled. When it is enabled, the setup subscribes to network reachability changes so both shared
 * objects refresh.
 */
using Roon.ServiceProxies.DiscoveryService;

namespace Eldelin
{
/// <summary>
/// Wraps Roon DiscoveryService.
/// </summary>
public static class InternetDiscovery
{
    private static bool __didinit;
    private static InternetDiscoveryRegistration __registration;
    private static InternetDiscoveryClient __client;
    private static bool __isenabled;

    private static void LOCKED_EnsureInit()
    {
        // C# locks are reentrant, so the properties can call this while already holding __lock.
        lock (__lock)
        {
            if (__didinit)
                return;

            // Set before the rest of the setup so the reachability handler is attached at most
            // once per process.
            __didinit = true;

            __isenabled = Bits.Get("roon.internet_discovery.enabled").GetBool(true);
            // Any non-null value for the switch disables the feature, even when the setting is
            // true.
            if (EldelinCommandLine.Get("nointernetdiscovery") != null) __isenabled = false;

            if (__isenabled)
            {
                NetworkReachability.Instance.ReachabilityChanged += delegate
                {
                    // Going through the properties means the first reachability change can create
                    // either object if it does not exist yet.
                    Registration.Refresh();
                    Client.Refresh();
                };
            }
        }
    }

    public static InternetDiscoveryRegistration Registration
    {
        get
        {
            lock (__lock)
            {
                LOCKED_EnsureInit();
                if (__registration == null)
                {
                    __registration = new InternetDiscoveryRegistration();
                }
                return __registration;
            }
        }
    }

    public static InternetDiscoveryClient Client
    {
        get
        {
            lock (__lock)
            {
                LOCKED_EnsureInit();
                if (__client == null)
                {
                    __client = new InternetDiscoveryClient();
                }
                return __client;
            }
        }
    }

    // Whether this environment has InternetDiscovery enabled or not.
    // This being false means that we should, e.g. not send periodic
    // requests to inetdiscovery service.
    internal static bool IsEnabled
    {
        get
        {
            lock (__lock)
            {
                LOCKED_EnsureInit();
                return __isenabled;
            }
        }
    }

    /// <summary>
    /// Content, e.g. __ADDR__/path/to/stuff
    /// </summary>
    public const string PublicAddrPlaceholder = "__ADDR__";

    /// <summary>
    /// Content, e.g. __LOCALADDR__:9100
    /// </summary>
    public const string LocalAddrPlaceholder = "__LOCALADDR__";

    /// <summary>
    /// Static field initializers run before any static member is used, so this lock exists before
    /// the first property locks on it.
    /// </summary>
    private static object __lock = new object();
}
}
