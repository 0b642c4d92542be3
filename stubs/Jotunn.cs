// Stand-in for Jotunn, the mod library: not the real one. It holds only what the plug-in calls.
using System;
using BepInEx.Configuration;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");

        public static void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
    }

    namespace Configs
    {
        public class ButtonConfig
        {
            public string Name { get; set; }
            public KeyboardShortcut Shortcut { get; set; }
            public string Hint { get; set; }
        }
    }

    namespace Entities
    {
        public class CustomLocalization
        {
        }
    }

    namespace Managers
    {
        public class InputManager
        {
            public static InputManager Instance { get; } = new InputManager();

            /// <summary>
            /// The button is registered with the game's input under its name and shortcut.
            /// </summary>
            public void AddButton(string modGuid, Configs.ButtonConfig buttonConfig) =>
                ZInput.AddButton(buttonConfig.Name, buttonConfig.Shortcut.MainKey);
        }

        public class LocalizationManager
        {
            public static LocalizationManager Instance { get; } = new LocalizationManager();

            public Entities.CustomLocalization GetLocalization() => new Entities.CustomLocalization();
        }
    }

    namespace Utils
    {
        // This only makes the namespace exist, for the plug-in's using directive.
        internal static class Namespace
        {
        }
    }
}
