// Stand-in for the engine (UnityEngine).
namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Only null gives false here, while in Unity a destroyed object does too.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public class MonoBehaviour : Object;

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
