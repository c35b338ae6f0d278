// Stand-in for the BepInEx mod loader's plug-in API: plug-in base class, paths, logging.
using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Base of every plug-in: a component with its own log source and config file.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    /// <summary>Loader folders; the host sets the root.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Logging
{
    /// <summary>Named log source: writes to standard output and LogOutput.log.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        private readonly string source;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            // 插件可能在别的线程写日志 / the plug-in may log from other threads
            lock (Gate)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine, Utf8);
            }
        }
    }
}
