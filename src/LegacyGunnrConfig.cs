using System;
using System.Globalization;
using System.IO;
using BepInEx;

namespace Solrenia.AlriRio;

/// <summary>
/// Reads settings that the mod's earlier "Gunnr" release left in its own config file, so players
/// who turned something off there keep it off.
/// </summary>
internal static class LegacyGunnrConfig
{
    internal const string FileName = "gunnr.fishing.cfg";

    /// <summary>
    /// The value the old file holds for section and key, or fallback when there is no file, no
    /// such key, or a value that doesn't convert to T.
    /// </summary>
    internal static T Default<T>(string section, string key, T fallback)
    {
        string path = Path.Combine(Paths.ConfigPath, FileName);
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return fallback; }
        string current = "";
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) current = line[1..^1].Trim();
            else if (current == section && !line.StartsWith('#') && equals > 0 && line[..equals].Trim() == key)
            {
                string value = line[(equals + 1)..].Trim();
                try
                {
                    return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true)
                        : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
                {
                    return fallback;
                }
            }
        }
        return fallback;
    }
}
