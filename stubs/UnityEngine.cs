// Stand-in for UnityEngine, the engine: only the members that the plugin and the game's classes use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Calls a message method such as Awake, Start, Update or OnDestroy by name, of any
        /// visibility, as the engine does.
        /// </summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public sealed class GameObject
    {
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;
    }

    public sealed class Animator
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
    }

    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer
    }

    public static class Application
    {
        /// <summary>True when the process was started with -batchmode.</summary>
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");

        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
    }
}
