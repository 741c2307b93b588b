// Stand-in for the modding library (Jotunn): its GUID, its static logger and the network
// compatibility attribute.
using System;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource source = new ManualLogSource("Jotunn");

        public static void LogDebug(object data) => source.LogDebug(data);
        public static void LogInfo(object data) => source.LogInfo(data);
        public static void LogWarning(object data) => source.LogWarning(data);
        public static void LogError(object data) => source.LogError(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are discarded here; Jotunn keeps them and checks connecting peers' mod
        /// versions against them.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }
}
