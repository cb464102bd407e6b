// Stand-in for R2API.
using System.Reflection;

namespace R2API
{
    public class R2API
    {
        public const string PluginGUID = "r2api";
    }
}

namespace R2API.Utils
{
    public static class Reflection
    {
        /// <summary>
        /// Nothing is cached here, unlike R2API, which stores each lookup.
        /// </summary>
        public static FieldInfo GetFieldCached(Type type, string name) => type.GetField(name, (BindingFlags)(-1));
    }
}
