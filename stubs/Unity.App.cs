// Stand-in for Unity's application services (Debug, SystemInfo, Random, Resources, RequireComponent,
// SerializeField, SceneManagement, Rendering.GraphicsDeviceType): a headless player whose log goes to the
// console and whose graphics device type is set by the host.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        /// <summary>Host side: where log lines go (default: the console).</summary>
        public static Action<LogType, string> Sink = (type, text) => System.Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);

        public static void Log(object message) { Sink(LogType.Log, message?.ToString() ?? "Null"); }
        public static void LogWarning(object message) { Sink(LogType.Warning, message?.ToString() ?? "Null"); }
        public static void LogError(object message) { Sink(LogType.Error, message?.ToString() ?? "Null"); }
        public static void LogException(Exception exception) { Sink(LogType.Exception, exception?.ToString() ?? "Null"); }
    }

    public static partial class SystemInfo
    {
        /// <summary>Host side: set to GraphicsDeviceType.Null for a player started without graphics.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static partial class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public static partial class Resources
    {
        /// <summary>Every live object of the type, in the scene or not (assets included).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_live.Values.OfType<T>().Where(o => o.IsAlive).OrderBy(o => o.GetInstanceID()).ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }
    }

    /// <summary>Marks a non-public script field that Object.Instantiate copies (see Unity.Clone.cs).</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed partial class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene every object lives in.</summary>
    public partial struct Scene
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}
