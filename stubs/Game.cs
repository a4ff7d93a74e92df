// A plain stand-in for the game's own types that the plug-in uses, in the global namespace as the
// game has them; the game itself is not rebuilt. The host builds the world from these.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A sound effect; Play does nothing here, the plug-in's Harmony postfix runs after it.</summary>
public class ZSFX : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play() { }
}

public class Character : MonoBehaviour
{
    public string m_name;
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string token, string text) => _words[token] = text;

    /// <summary>"$token" becomes its text when the token is known; anything else comes back as it is.</summary>
    public string Localize(string text) =>
        text != null && text.StartsWith("$") && _words.TryGetValue(text.Substring(1), out string word) ? word : text;
}
