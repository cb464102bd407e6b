// Stand-in for the mod loader (BepInEx).
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Microsoft.Extensions.Configuration;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID = GUID, Name = Name;
    }

    public class BepInDependency(string DependencyGUID) : Attribute;

    public class ManualLogSource(string name)
    {
        public void LogError(object data) => Console.WriteLine($"[Error: {name}] {data}");
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        /// <summary>
        /// Each read builds a new ConfigFile here, whereas BepInEx makes one per plug-in when the
        /// plug-in is constructed.
        /// </summary>
        public ConfigFile Config => new($"{AppContext.BaseDirectory}BepInEx/config/{Info.GUID}.cfg");

        protected ManualLogSource Logger => new(Info.Name);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string path)
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string value = new ConfigurationBuilder().AddIniFile(path, true).Build()[section + ":" + key];
            if (value == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, FormattableString.Invariant($"[{section}]\n## {description.Replace("\n", "\n## ")}\n{key} = {defaultValue}\n\n"));
            }
            return new ConfigEntry<T>(value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    public record ConfigEntry<T>(T Value);
}
