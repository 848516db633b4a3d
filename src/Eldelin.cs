using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

using Base;

namespace Eldelin
{
/// <summary>
/// The settings: a JSON object of names to values in bits.json in the program's folder.
/// </summary>
public static class Bits
{
    private static readonly Lazy<JDictionary> __values = new Lazy<JDictionary>(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "bits.json");
        return File.Exists(path) ? (JDictionary)JSON.JsonDecode(File.ReadAllText(path)) : new JDictionary();
    });

    /// <summary>
    /// The setting of that name.
    /// </summary>
    public static Bit Get(string name) => new Bit(__values.Value.TryGetValue(name, out var value) ? value : null);
}

/// <summary>
/// One setting; where bits.json has no value for it, the default passed in.
/// </summary>
public class Bit
{
    internal Bit(object value)
    {
        _value = value;
    }

    /// <summary>
    /// The value as a boolean.
    /// </summary>
    public bool GetBool(bool default_value) => _value == null ? default_value : Convert.ToBoolean(_value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The value as an integer.
    /// </summary>
    public int GetInt(int default_value) => _value == null ? default_value : Convert.ToInt32(_value, CultureInfo.InvariantCulture);

    private readonly object _value;
}

/// <summary>
/// The process's command-line switches.
/// </summary>
public static class EldelinCommandLine
{
    /// <summary>
    /// For -name, ""; for -name=value, value; null when the switch is absent.
    /// </summary>
    public static string Get(string name)
    {
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            if (arg == "-" + name) return "";
            if (arg.StartsWith("-" + name + "=", StringComparison.Ordinal)) return arg.Substring(name.Length + 2);
        }
        return null;
    }
}

/// <summary>
/// A string kept on disk per section and key, under the user's local application data folder.
/// </summary>
public class EldelinRegistry
{
    /// <summary>
    /// The value kept for that key in that section.
    /// </summary>
    public EldelinRegistry(string section, string key)
    {
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eldelin", section, key);
    }

    /// <summary>
    /// Whether a value is stored.
    /// </summary>
    public bool Exists => File.Exists(_path);

    /// <summary>
    /// The stored value.
    /// </summary>
    public string String
    {
        get => File.ReadAllText(_path);
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, value);
        }
    }

    private readonly string _path;
}

/// <summary>
/// Tells when this machine's network addresses or availability change.
/// </summary>
public class NetworkReachability
{
    /// <summary>
    /// The one instance; it listens from its first use.
    /// </summary>
    public static NetworkReachability Instance { get; } = new NetworkReachability();

    private NetworkReachability()
    {
        NetworkChange.NetworkAddressChanged += (s, e) => ReachabilityChanged?.Invoke();
        NetworkChange.NetworkAvailabilityChanged += (s, e) => ReachabilityChanged?.Invoke();
    }

    /// <summary>
    /// Raised on a change of the machine's addresses or network availability.
    /// </summary>
    public event Action ReachabilityChanged;
}
}
