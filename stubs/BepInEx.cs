// Stand-in for the BepInEx mod loader: the plugin base class, its attribute and the plugins
// folder. The loader itself is the host's part: it finds each [BepInPlugin] class and adds it to a
// GameObject of its own.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = Version;
        }

        public string Name { get; }

        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        /// <summary>
        /// The path of the DLL that holds the plugin.
        /// </summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info => new PluginInfo { Location = GetType().Assembly.Location };
    }

    public static class Paths
    {
        /// <summary>
        /// The plugins folder, set by the host.
        /// </summary>
        public static string PluginPath { get; set; }
    }
}
