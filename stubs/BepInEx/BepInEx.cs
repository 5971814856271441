// Stand-in for the BepInEx plug-in loader, written from the mod's calls.
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
    public string GUID { get; }
}

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
}

// The loader adds the plug-in as a component; its config file is named after the plug-in's GUID.
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"));
    }

    public ConfigFile Config { get; }
}
