// Stand-in for the mod loader (BepInEx, IL2CPP flavour): the plugin attribute and base class, the
// console log, and the loader's own part that finds, sets up and starts each plugin.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; } = null!;
        public ConfigFile Config { get; internal set; } = null!;

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    using BepInEx.Unity.IL2CPP;

    public static class PluginLoader
    {
        /// <summary>
        /// Starts every [BepInPlugin] BasePlugin of the assembly at <paramref name="assemblyPath"/>,
        /// each with a log named after it and the settings file &lt;configDirectory&gt;/&lt;GUID&gt;.cfg.
        /// </summary>
        public static List<BasePlugin> LoadPlugins(string assemblyPath, string configDirectory)
        {
            Directory.CreateDirectory(configDirectory);
            var loaded = new List<BasePlugin>();
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                BepInPlugin? info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true)!;
                plugin.Log = new ManualLogSource(info.Name);
                plugin.Config = new ConfigFile(Path.Combine(configDirectory, info.GUID + ".cfg"));
                plugin.Load();
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}
