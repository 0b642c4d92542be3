// Stand-in for the game's own types, which the plug-in finds by name at run time: not the real ones.
// Death, chat focus and a shown text input are plain fields here.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> Characters = new List<Character>();

    public bool dead;

    public static List<Character> GetAllCharacters() => new List<Character>(Characters);

    private void Awake() => Characters.Add(this);

    private void OnDestroy() => Characters.Remove(this);

    public virtual bool IsPlayer() => false;

    public bool IsDead() => dead;
}

public class Player : Character
{
    public override bool IsPlayer() => true;
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>();

    public static void AddButton(string name, KeyCode key) => Buttons[name] = key;

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool focused;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public bool HasFocus() => focused;
}

public static class TextInput
{
    public static bool visible;

    public static bool IsVisible() => visible;
}
