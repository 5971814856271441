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
    readonly string path;
    readonly List<(string Section, string Key)> order = new();
    readonly Dictionary<(string, string), string> values = new(), descriptions = new();

    public ConfigFile(string configPath)
    {
        path = configPath;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && equals > 0) Store(section, line[..equals].Trim(), line[(equals + 1)..].Trim());
        }
    }

    /// <summary>
    /// Binding the same section and key twice builds a second, separate entry here, each with its
    /// own value; BepInEx returns the entry that is already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        descriptions[(section, key)] = description;
        return new ConfigEntry<T>(this, section, key, defaultValue)
        {
            Value = values.TryGetValue((section, key), out string text) && TryRead(text, out T read) ? read : defaultValue
        };
    }

    internal void Store(string section, string key, string text)
    {
        if (!values.ContainsKey((section, key))) order.Add((section, key));
        values[(section, key)] = text;
    }

    internal void Save()
    {
        var lines = new List<string>();
        foreach (var group in order.GroupBy(entry => entry.Section))
        {
            lines.Add("[" + group.Key + "]");
            foreach (var (section, key) in group)
            {
                lines.Add("");
                // Only the description is written above a key here; BepInEx also writes comment
                // lines with the setting's type and default value.
                if (!string.IsNullOrEmpty(descriptions.GetValueOrDefault((section, key)))) lines.Add("## " + descriptions[(section, key)]);
                lines.Add(key + " = " + values[(section, key)]);
            }
            lines.Add("");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, lines);
    }

    internal static string Write(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    static bool TryRead<T>(string text, out T value)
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

// Setting the value stores it in the file and saves the file.
public sealed class ConfigEntry<T>
{
    readonly ConfigFile file;
    readonly string section, key;
    T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
    {
        this.file = file;
        this.section = section;
        this.key = key;
        DefaultValue = defaultValue;
    }

    public T DefaultValue { get; }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            file.Store(section, key, ConfigFile.Write(value));
            file.Save();
        }
    }
}

public readonly struct KeyboardShortcut
{
    readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers;
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

    // "LeftShift + P": modifiers first, the main key last; "None" for no shortcut.
    public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

    internal static KeyboardShortcut Deserialize(string text)
    {
        KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), true)).ToArray();
        return new KeyboardShortcut(keys[^1], keys[..^1]);
    }
}
