// Stand-in for the BepInEx mod loader, which these machines don't have: the plug-in attribute, the
// plug-in base class and its log, with only the members that the plug-in calls.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Logger.LogInfo($"Loading [{info.Name} {info.Version}]");
        // The loader keeps each plug-in's settings in BepInEx/config/<guid>.cfg under the game's folder.
        Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
    }

    protected ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}
