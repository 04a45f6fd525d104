// Stand-in for the Unity engine (UnityEngine), which is not here: only the members SendLogKit uses.
// Whoever plays the engine's part (the example, a test) sets Application.platform.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxEditor,
        IPhonePlayer,
        Android
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
