// Stand-in for BepInEx (the plug-in loader): the plug-in base class, its info and the plug-in attributes. Plain.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this stub names the log source after the type, where
            // BepInEx throws; it also never fills Info, which stays null.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; private set; }
        public PluginInfo Info { get; internal set; }
    }

    public sealed partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minVersion)
        {
            DependencyGUID = guid;
            MinimumVersion = System.Version.Parse(minVersion);
        }

        public BepInDependency(string guid) : this(guid, "0.0.0") { }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }
}
