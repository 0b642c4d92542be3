/*
 * Lets a configurable key toggle a red tint on every living, non-player character, and removes the
 * tint when toggled off or when the plugin object is destroyed. Update handles the toggle and,
 * while the tint is on, rescans characters every half second. Game types (Character, ZInput, Chat,
 * TextInput) are looked up by name through reflection, so a missing type or method makes its step
 * be skipped rather than fail. ThermalMaterialManager holds the only shared state: a dictionary
 * keyed by renderer instance ID that pairs each renderer's original materials with its red copies.
 * Restore, RestoreAll and RemoveDestroyedRenderers use that dictionary to put the originals back
 * and destroy the copies.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;
using System;
using System.Linq;
using System.Reflection;

namespace OdinsVision
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class OdinsVision : BaseUnityPlugin
    {
        public const string PluginGUID = "de.odinsvision.cymefen";
        public const string PluginName = "OdinsVision";
        public const string PluginVersion = "0.0.4";

        /// <summary>
        /// Registered with Jotunn in Awake and queried again through ZInput in
        /// IsToggleVisionPressed, so both places must use this exact string.
        /// </summary>
        private const string ToggleVisionButton = "Fendelor_ToggleVision";

        private ConfigEntry<KeyboardShortcut> ToggleVisionKey;
        private bool IsVisionActive;
        /// <summary>
        /// A Time.time deadline; a periodic rescan runs once Time.time reaches it.
        /// </summary>
        private float nextCharacterScan;

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        private void Awake()
        {
            // Config.Bind returns the value already stored in the config file if there is one,
            // otherwise the F8 default.
            ToggleVisionKey = Config.Bind("Predator Vision Controls", "ToggleVisionKey",
                new KeyboardShortcut(KeyCode.F8),
                "Keyboard shortcut used to toggle the red vision outline.");

            // The button takes the shortcut value as it stands when Awake runs.
            InputManager.Instance.AddButton(PluginGUID, new ButtonConfig() {
                Name = ToggleVisionButton,
                Shortcut = ToggleVisionKey.Value,
                Hint = "Toggle Vision"
            });

            Logger.LogInfo($"OdinsVision is enabled");
        }

        private void Update()
        {
            // The direct key check reads only MainKey, so it ignores modifiers and is suppressed
            // while chat or a text box has focus. The ZInput button path has no such guard. The ||
            // makes one press toggle once, even when both checks fire in the same frame.
            if ((Input.GetKeyDown(ToggleVisionKey.Value.MainKey) && !IsTextInputFocused()) || IsToggleVisionPressed())
            {
                Logger.LogInfo($"{ToggleVisionKey.Value.MainKey} pressed by OdinsVision.");
                IsVisionActive = !IsVisionActive;

                if (IsVisionActive)
                {
                    // Pushing the deadline 0.5 s ahead stops the periodic branch below from
                    // scanning a second time in this same frame.
                    UpdateCharacterHighlights(logResults: true);
                    nextCharacterScan = Time.time + 0.5f;
                }
                else
                {
                    // Switching off puts back every renderer still tracked and empties the
                    // tracking dictionary.
                    ThermalMaterialManager.RestoreAll();
                }

                Logger.LogInfo($"Predator vision {(IsVisionActive ? "enabled" : "disabled")}.");
            }

            // Each deadline is counted from the moment of the actual scan. For example, a scan at
            // 10.52 s sets the next one to 11.02 s, not 11.0 s.
            if (IsVisionActive && Time.time >= nextCharacterScan)
            {
                nextCharacterScan = Time.time + 0.5f;
                UpdateCharacterHighlights();
            }
        }

        /// <summary>
        /// Gets the character list from a static, parameterless GetAllCharacters, or from
        /// FindObjectsOfType if that fails. Players and dead characters get their originals back,
        /// every other character is tinted, and entries whose renderer or owner has been destroyed
        /// are then pruned.
        /// </summary>
        private void UpdateCharacterHighlights(bool logResults = false)
        {
            Type characterType = FindType("Character");
            MethodInfo getAllCharactersMethod = characterType?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "GetAllCharacters" && method.GetParameters().Length == 0);
            // The `as` cast gives null when the method is absent or returns something that is not
            // enumerable, and that null triggers the fallback below.
            IEnumerable charactersResult = getAllCharactersMethod?.Invoke(null, null) as IEnumerable;
            if (charactersResult == null && characterType != null)
            {
                charactersResult = UnityEngine.Object.FindObjectsOfType(characterType);
            }

            if (charactersResult == null)
            {
                Logger.LogWarning("OdinsVision could not find the active character list.");
                return;
            }

            int characterCount = 0;
            int highlightedRendererCount = 0;

            foreach (object characterObject in charactersResult)
            {
                // Skips entries that are not Components or whose Unity object is already
                // destroyed; Unity overloads == so that a destroyed object compares equal to null.
                if (characterObject is not UnityEngine.Component character || character == null)
                {
                    continue;
                }

                characterCount++;
                Type runtimeType = character.GetType();
                // Looked up on each character's runtime type so that subclass methods are found.
                // If a method is absent its check is skipped and the character is tinted.
                MethodInfo isPlayerMethod = runtimeType.GetMethod("IsPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo isDeadMethod = runtimeType.GetMethod("IsDead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Restoring rather than just skipping clears a tint applied earlier, for example
                // to a creature that has since died. Restore does nothing for a character that has
                // no tracked renderers.
                if (isPlayerMethod != null && (bool)isPlayerMethod.Invoke(character, null))
                {
                    ThermalMaterialManager.Restore(character);
                    continue;
                }

                if (isDeadMethod != null && (bool)isDeadMethod.Invoke(character, null))
                {
                    ThermalMaterialManager.Restore(character);
                    continue;
                }

                // The count includes renderers already tinted on earlier scans, because Apply
                // reassigns them every time.
                highlightedRendererCount += ThermalMaterialManager.Apply(character);
            }

            ThermalMaterialManager.RemoveDestroyedRenderers();

            if (logResults)
            {
                Logger.LogInfo($"Predator vision scanned {characterCount} characters and applied red material to {highlightedRendererCount} renderers.");
            }
        }

        private static bool IsToggleVisionPressed()
        {
            // Looks for the static overload GetButtonDown(string); it returns false if the type or
            // that overload cannot be found.
            MethodInfo getButtonDownMethod = FindType("ZInput")?.GetMethod(
                "GetButtonDown", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
            return getButtonDownMethod != null && (bool)getButtonDownMethod.Invoke(null, new object[] { ToggleVisionButton });
        }

        /// <summary>
        /// Reports focus when Chat.instance.HasFocus() or the static TextInput.IsVisible() returns
        /// true. Missing types or methods count as not focused.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            Type chatType = FindType("Chat");
            object chat = chatType?.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            MethodInfo hasChatFocusMethod = chatType?.GetMethod("HasFocus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (chat != null && hasChatFocusMethod != null && (bool)hasChatFocusMethod.Invoke(chat, null))
            {
                return true;
            }

            MethodInfo textInputIsVisibleMethod = FindType("TextInput")?.GetMethod(
                "IsVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return textInputIsVisibleMethod != null && (bool)textInputIsVisibleMethod.Invoke(null, null);
        }

        /// <summary>
        /// Searches every loaded assembly, first by full name and then by simple name. A match
        /// deriving from UnityEngine.Object is returned at once; otherwise the first match of any
        /// kind is returned. For example, if a plain class Character appears in an earlier assembly
        /// and a MonoBehaviour Character in a later one, the later one wins.
        /// </summary>
        private static Type FindType(string name)
        {
            Type fallback = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name);
                if (type != null)
                {
                    fallback ??= type;
                    if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                    {
                        return type;
                    }
                }

                // GetTypes throws ReflectionTypeLoadException when some types in an assembly fail
                // to load. The simple-name search for that assembly is then skipped and the loop
                // moves on.
                try
                {
                    type = Array.Find(assembly.GetTypes(), candidate => candidate.Name == name);
                    if (type != null)
                    {
                        fallback ??= type;
                        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                        {
                            return type;
                        }
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                }
            }

            return fallback;
        }

        private void OnDestroy()
        {
            ThermalMaterialManager.RestoreAll();
        }
    }

    /// <summary>
    /// Tracks each tinted renderer so that its original materials can be put back and its red
    /// copies destroyed.
    /// </summary>
    internal static class ThermalMaterialManager
    {
        private sealed class RendererState
        {
            public Renderer Renderer;
            /// <summary>
            /// The character component the renderer was found under; Restore matches on it, and
            /// RemoveDestroyedRenderers drops entries whose owner is gone.
            /// </summary>
            public UnityEngine.Component Owner;
            public Material[] OriginalMaterials;
            public Material[] VisionMaterials;
        }

        private static readonly Dictionary<int, RendererState> RendererStates = new Dictionary<int, RendererState>();

        /// <summary>
        /// Walks all renderers under the character, inactive ones included. Red copies are built
        /// only the first time a renderer is seen and reused on later scans. Returns how many
        /// renderers were assigned red materials.
        /// </summary>
        public static int Apply(UnityEngine.Component character)
        {
            if (character == null)
            {
                return 0;
            }

            int appliedRendererCount = 0;
            foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                int rendererId = renderer.GetInstanceID();
                if (!RendererStates.TryGetValue(rendererId, out RendererState rendererState))
                {
                    // Null slots stay null in the copy array, so its length and slot order still
                    // match the renderer's material slots.
                    Material[] originalMaterials = renderer.sharedMaterials;
                    Material[] visionMaterials = new Material[originalMaterials.Length];
                    for (int i = 0; i < originalMaterials.Length; i++)
                    {
                        if (originalMaterials[i] != null)
                        {
                            // Copying keeps the original material, which other objects may share,
                            // from being tinted.
                            visionMaterials[i] = new Material(originalMaterials[i]);
                            visionMaterials[i].name = "OdinsVision_PredatorVision_Red";
                            ConfigureVisionMaterial(visionMaterials[i]);
                        }
                    }

                    rendererState = new RendererState {
                        Renderer = renderer,
                        Owner = character,
                        OriginalMaterials = originalMaterials,
                        VisionMaterials = visionMaterials
                    };
                    RendererStates.Add(rendererId, rendererState);
                }

                // Assigned on every scan, so the red materials are put back even if something else
                // has swapped them in the meantime.
                renderer.sharedMaterials = rendererState.VisionMaterials;
                appliedRendererCount++;
            }

            return appliedRendererCount;
        }

        public static int Restore(UnityEngine.Component character)
        {
            if (character == null)
            {
                return 0;
            }

            int restoredRendererCount = 0;
            // Iterates over a copy of the keys because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (int rendererId in new List<int>(RendererStates.Keys))
            {
                RendererState rendererState = RendererStates[rendererId];
                if (rendererState.Owner != character)
                {
                    continue;
                }

                // When the renderer has already been destroyed, only cleanup happens; the returned
                // count covers renderers actually given their originals back.
                if (rendererState.Renderer != null)
                {
                    rendererState.Renderer.sharedMaterials = rendererState.OriginalMaterials;
                    restoredRendererCount++;
                }

                DestroyVisionMaterials(rendererState.VisionMaterials);
                RendererStates.Remove(rendererId);
            }

            return restoredRendererCount;
        }

        public static void RestoreAll()
        {
            foreach (RendererState rendererState in RendererStates.Values)
            {
                if (rendererState.Renderer != null)
                {
                    rendererState.Renderer.sharedMaterials = rendererState.OriginalMaterials;
                }

                DestroyVisionMaterials(rendererState.VisionMaterials);
            }

            // Cleared after the loop because the dictionary cannot be changed while its Values are
            // being enumerated.
            RendererStates.Clear();
        }

        /// <summary>
        /// Drops entries whose renderer or owner has been destroyed, without restoring anything.
        /// Keys are collected first because the dictionary cannot be changed during enumeration.
        /// </summary>
        public static void RemoveDestroyedRenderers()
        {
            List<int> destroyedRendererIds = new List<int>();
            foreach (KeyValuePair<int, RendererState> entry in RendererStates)
            {
                if (entry.Value.Renderer == null || entry.Value.Owner == null)
                {
                    destroyedRendererIds.Add(entry.Key);
                }
            }

            foreach (int rendererId in destroyedRendererIds)
            {
                DestroyVisionMaterials(RendererStates[rendererId].VisionMaterials);
                RendererStates.Remove(rendererId);
            }
        }

        private static void ConfigureVisionMaterial(Material material)
        {
            // Tints whichever of the three colour properties the shader has. Emission is tripled
            // to (3, 0, 0.18), which is above 1, so the red glows rather than only shading the
            // surface.
            Color visionColor = new Color(1f, 0.0f, 0.06f);
            if (material.HasProperty("_Color")) {
                material.SetColor("_Color", visionColor);
            }
            if (material.HasProperty("_BaseColor")) {
                material.SetColor("_BaseColor", visionColor);
            }
            if (material.HasProperty("_EmissionColor")) {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", visionColor * 3f);
            }
        }

        /// <summary>
        /// Used only on the copies made in Apply, never on the originals. Null slots are skipped,
        /// and Destroy takes effect at the end of the frame.
        /// </summary>
        private static void DestroyVisionMaterials(Material[] materials)
        {
            foreach (Material material in materials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }
    }
}
