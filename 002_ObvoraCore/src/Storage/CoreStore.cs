/*
 * Keeps a string-to-string map in memory, loaded once from a JSON file when the store is
 * constructed and rewritten in full after every Set. One lock serialises reads and writes. Each
 * save writes a sibling .tmp file and then moves it over the target, so the file is replaced
 * whole. Load and save failures are logged, not thrown, and a missing or unreadable file starts an
 * empty map.
 */
namespace Obvora.Core.Storage;

using System.Text;
using System.Text.Json;
using ServiceLib.Common;

/// <summary>String key/value state under the config root. All values are stored as strings.</summary>
public sealed class CoreStore
{
    /// <summary>
    /// One shared store backed by obvora.json under the config path.
    /// </summary>
    private static readonly Lazy<CoreStore> _instance = new(() => new CoreStore(Utils.GetConfigPath("obvora.json")));
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static CoreStore Instance => _instance.Value;

    private readonly object _gate = new();
    private readonly string _path;
    /// <summary>
    /// Filled by Load in the constructor and afterwards changed only by Set, under _gate.
    /// </summary>
    private Dictionary<string, string> _values;

    public CoreStore(string path)
    {
        _path = path;
        _values = Load(path);
    }

    public string? Get(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var v) ? v : null;
        }
    }

    public long GetLong(string key, long fallback = 0)
    {
        // A missing key and unparsable text both give fallback; for example, a stored "12x"
        // returns 0 by default.
        return Get(key) is { } v && long.TryParse(v, out var n) ? n : fallback;
    }

    /// Stores a value; null removes the key. Returns false on write failure.
    public bool Set(string key, string? value)
    {
        lock (_gate)
        {
            // The in-memory change stays even when Save fails, so reads in this process see it
            // while the file does not.
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            return Save();
        }
    }

    public bool Set(string key, long value) => Set(key, value.ToString());

    private bool Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (dir is not null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            // Writing to .tmp first and then moving it over the target with overwrite swaps the
            // JSON file in one step.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }), Utf8NoBom);
            File.Move(tmp, _path, overwrite: true);
            return true;
        }
        catch (Exception e)
        {
            Logging.SaveLog("Obvora.CoreStore", e);
            return false;
        }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A JSON null literal deserialises to null, which becomes an empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8)) ?? new();
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog("Obvora.CoreStore", e);
        }
        return new();
    }
}
