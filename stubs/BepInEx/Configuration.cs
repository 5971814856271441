// Stand-in for the BepInEx plug-in loader's configuration, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

// Plain "[Section]" / "Key = Value" text; lines starting with '#' are comments.
public class ConfigFile
{
    readonly List<(string Section, string Key)> order = new();
    readonly Dictionary<(string, string), string> values = new();
    readonly Dictionary<(string, string), string> descriptions = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && equals > 0)
                    Store(section, line[..equals].Trim(), line[(equals + 1)..].Trim());
            }
        }
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        T value = values.TryGetValue((section, key), out string text) && TryRead(text, out T read) ? read : defaultValue;
        descriptions[(section, key)] = description;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, value);
        Store(section, key, Write(value));
        Save();
        return entry;
    }

    public void Store(string section, string key, string text)
    {
        if (!values.ContainsKey((section, key))) order.Add((section, key));
        values[(section, key)] = text;
    }

    public void Save()
    {
        var lines = new List<string>();
        foreach (var group in order.GroupBy(entry => entry.Section))
        {
            lines.Add("[" + group.Key + "]");
            foreach (var (section, key) in group)
            {
                lines.Add("");
                if (descriptions.TryGetValue((section, key), out string about) && !string.IsNullOrEmpty(about))
                    lines.Add("## " + about);
                lines.Add(key + " = " + values[(section, key)]);
            }
            lines.Add("");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllLines(ConfigFilePath, lines);
    }

    public static string Write(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    public static bool TryRead<T>(string text, out T value)
    {
        try
        {
            Type type = typeof(T);
            value = (T)(type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : type.IsEnum ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            value = default;
            return false;
        }
    }
}

public sealed class ConfigEntry<T>
{
    T value;

    public ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, T value)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        DefaultValue = defaultValue;
        this.value = value;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public T DefaultValue { get; }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            ConfigFile.Store(Section, Key, ConfigFile.Write(value));
            ConfigFile.Save();
        }
    }
}

public readonly struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = default;
    readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers ?? Array.Empty<KeyCode>();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

    // "LeftShift + P": modifiers first, the main key last; "None" for no shortcut.
    public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

    public static KeyboardShortcut Deserialize(string text)
    {
        KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), true)).ToArray();
        return new KeyboardShortcut(keys[^1], keys[..^1]);
    }
}
