using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Base
{
/// <summary>
/// Writes log lines, one a message, to standard output.
/// </summary>
public static class Log
{
    /// <summary>
    /// Writes a trace line.
    /// </summary>
    public static void WriteTrace(string message) => Write("Trace", message);

    /// <summary>
    /// Writes a warning line.
    /// </summary>
    public static void WriteWarning(string message) => Write("Warning", message);

    private static void Write(string level, string message)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level}: {message}");
    }
}

/// <summary>
/// The addresses of this machine.
/// </summary>
public static class IPAddresses
{
    /// <summary>
    /// The unicast addresses of all network interfaces, loopback included.
    /// </summary>
    public static IList<IPAddress> GetAll()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
                               .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                               .Select(x => x.Address)
                               .ToList();
    }
}

/// <summary>
/// A JSON object: names to strings, numbers, booleans, lists, JDictionaries or null.
/// </summary>
public class JDictionary : Dictionary<string, object>
{
    /// <summary>
    /// The object as JSON text on one line.
    /// </summary>
    public string ToOneLine() => JsonSerializer.Serialize<Dictionary<string, object>>(this);
}

/// <summary>
/// Decodes JSON text.
/// </summary>
public static class JSON
{
    /// <summary>
    /// Objects become JDictionary, arrays List&lt;object&gt;, numbers long or double.
    /// </summary>
    public static object JsonDecode(string json)
    {
        using (var doc = JsonDocument.Parse(json))
        {
            return Decode(doc.RootElement);
        }
    }

    private static object Decode(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new JDictionary();
                foreach (var p in e.EnumerateObject()) dict[p.Name] = Decode(p.Value);
                return dict;
            case JsonValueKind.Array: return e.EnumerateArray().Select(Decode).ToList();
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number: return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }
}

/// <summary>
/// Small helpers.
/// </summary>
public static class Utils
{
    /// <summary>
    /// Lower-case hex SHA-1 of the UTF-8 bytes of a string.
    /// </summary>
    public static string StringSHA1(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// The items as a set.
    /// </summary>
    public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);

    /// <summary>
    /// Adds every item to the set.
    /// </summary>
    public static void AddAll<T>(this ISet<T> set, IEnumerable<T> items)
    {
        foreach (var item in items) set.Add(item);
    }

    /// <summary>
    /// Lets a task run on unobserved; a fault is logged.
    /// </summary>
    public static void Forget(this Task task)
    {
        task.ContinueWith(t => Log.WriteWarning($"[task] failed: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
    }
}
}
