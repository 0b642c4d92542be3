// The host's part, which BepInEx and Unity play in the game: it loads the plug-in through the loader
// stand-in and runs frames on commands typed one a line. The tests drive the plug-in through it too.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public class Host
    {
        /// <summary>
        /// Each frame advances the stub's Time.time by this many seconds, and "wait" rounds its
        /// argument up to whole frames of this length.
        /// </summary>
        public const float FrameSeconds = 0.1f;

        /// <summary>
        /// A field initializer, so every new Host loads the OdinsVision assembly through
        /// Chainloader again; Single throws unless exactly one plug-in comes back.
        /// </summary>
        public readonly BaseUnityPlugin Plugin = Chainloader.LoadPlugins(Assembly.Load("OdinsVision")).Single();

        public static void Main()
        {
            Host host = new Host();
            // Input ends at end of stream or at a line reading "quit"; Unload runs before Show, so
            // the printout shows the materials after the plug-in's OnDestroy.
            for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            {
                host.Run(line);
            }

            host.Unload();
            host.Show();
        }

        public void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = words.FirstOrDefault();
            // An argument counts only when the line has exactly two words, so "key F8 x" leaves it
            // null and reaches the unknown-command branch.
            string argument = words.Length == 2 ? words[1] : null;
            if (command == null)
            {
                return;
            }

            // The name lookup comes first because spawn and player need no character of that name,
            // which keeps names unique, while die and remove need one.
            Character character = Character.GetAllCharacters().Find(candidate => candidate.name == argument);

            if (command == "show" && words.Length == 1)
            {
                Show();
            }
            else if ((command == "spawn" || command == "player") && argument != null && character == null)
            {
                Spawn(argument, command == "player");
            }
            else if (command == "key" && Enum.TryParse(argument, out KeyCode key) && Enum.IsDefined(key))
            {
                Engine.RunFrame(FrameSeconds, key);
            }
            else if (command == "wait" && float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
            {
                // The 0.001 margin stops a float quotient a hair above a whole number from costing
                // an extra frame: "wait 0.4" runs 4 frames and "wait 0.45" runs 5. Zero or
                // negative waits run none.
                for (int frame = 0; frame < Math.Ceiling(seconds / FrameSeconds - 0.001); frame++)
                {
                    Engine.RunFrame(FrameSeconds);
                }
            }
            else if ((command == "die" || command == "remove") && character != null)
            {
                // Dying only sets the flag, so the character stays in GetAllCharacters; removing
                // destroys the GameObject with its components and children.
                if (command == "die")
                {
                    character.dead = true;
                }
                else
                {
                    Object.Destroy(character.gameObject);
                }
            }
            else
            {
                Console.WriteLine($"Unknown command or name: {line}");
            }
        }

        /// <summary>
        /// The body's renderer has one material of the character's own colour; a second renderer sits on an
        /// inactive child, a hidden part.
        /// </summary>
        public Character Spawn(string name, bool player)
        {
            GameObject body = new GameObject(name);
            Character character = player ? body.AddComponent<Player>() : body.AddComponent<Character>();
            // Each channel is a value mod 4 divided by 4, giving 0, 0.25, 0.5 or 0.75. For "Boar",
            // length 4 gives 0 and 'B' (66) gives 0.5, so the colour is (0, 0.5, 0.5).
            Color ownColor = new Color(name.Length % 4 / 4f, name[0] % 4 / 4f, 0.5f);
            // The body material has an emission property and the hidden one does not; the tests
            // check both cases.
            Material skin = new Material(name + "_skin", "_Color", "_EmissionColor");
            skin.SetColor("_Color", ownColor);
            body.AddComponent<Renderer>().sharedMaterials = new[] { skin };

            GameObject hiddenPart = new GameObject(name + "_hidden", body);
            hiddenPart.SetActive(false);
            Material hiddenSkin = new Material(name + "_hidden_skin", "_Color");
            hiddenSkin.SetColor("_Color", ownColor);
            hiddenPart.AddComponent<Renderer>().sharedMaterials = new[] { hiddenSkin };
            return character;
        }

        public void Show()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                // Passing true includes the inactive hidden part, which would be skipped
                // otherwise.
                foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
                {
                    string materials = string.Join(", ", renderer.sharedMaterials.Select(material => $"{material.name} {material.GetColor("_Color")}"));
                    Console.WriteLine($"{character.name} / {renderer.name}: {materials}");
                }
            }
        }

        /// <summary>
        /// Destroying the plug-in's GameObject sends its OnDestroy, as when the game unloads it.
        /// </summary>
        public void Unload() => Object.Destroy(Plugin.gameObject);
    }
}
