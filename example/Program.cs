// Does the host's part and no more: adds SoundPingPlugin to a GameObject as the mod loader does,
// then builds a world from a scene file, plays its sounds and repaints as the game and the engine
// would. The scene format is in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SoundPing;
using UnityEngine;

public static class Program
{
    private static SoundPingPlugin _plugin;
    /// <summary>The creatures of the scene by their ID.</summary>
    public static readonly Dictionary<string, GameObject> Creatures = new Dictionary<string, GameObject>();

    public static void Main(string[] args)
    {
        Load();
        foreach (string line in File.ReadAllLines(args[0])) Run(line);
    }

    /// <summary>The loader's part: the engine calls Awake when the component is added.</summary>
    public static void Load() => _plugin = new GameObject("SoundPing").AddComponent<SoundPingPlugin>();

    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 At(string[] w, int i) => new Vector3(Number(w[i]), Number(w[i + 1]), Number(w[i + 2]));

    // A GameObject at the point with a solid collider, 1 m wide and the given height, standing on it.
    private static GameObject Place(string name, Vector3 position, float height)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var col = go.AddComponent<Collider>();
        col.center = new Vector3(0f, height / 2f, 0f);
        col.size = new Vector3(1f, height, 1f);
        return go;
    }

    /// <summary>Carries out one line of a scene file.</summary>
    public static void Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        switch (w[0])
        {
            case "screen":
                Screen.width = int.Parse(w[1]);
                Screen.height = int.Parse(w[2]);
                break;
            case "player":
                Player.m_localPlayer = Place("Player", At(w, 1), 2f).AddComponent<Player>();
                break;
            case "camera":
                Camera cam = Camera.main ?? new GameObject("Main Camera").AddComponent<Camera>();
                cam.transform.position = At(w, 1);
                cam.transform.forward = At(w, 4);
                break;
            case "word":
                Localization.instance.AddWord(w[1], string.Join(" ", w, 2, w.Length - 2));
                break;
            case "creature":
                GameObject creature = Place(w[2], At(w, 3), Number(w[6]));
                creature.AddComponent<Character>().m_name = w.Length > 7 ? w[7] : w[2];
                Creatures[w[1]] = creature;
                break;
            case "sound":
                var sound = new GameObject(w[1]);
                sound.transform.position = At(w, 2);
                var source = sound.AddComponent<AudioSource>();
                if (w.Length > 5) source.maxDistance = Number(w[5]);
                if (w.Length > 6)
                    sound.transform.parent = w[6] == "player" ? Player.m_localPlayer.transform : Creatures[w[6]].transform;
                sound.AddComponent<ZSFX>().Play();
                break;
            case "wait":
                Time.time += Number(w[1]);
                break;
            case "kill":
                UnityEngine.Object.Destroy(Creatures[w[1]]);
                break;
            case "frame":
                Event.current = new Event { type = EventType.Repaint };
                _plugin.SendMessage("OnGUI");
                GUI.Drawn.ForEach(Console.WriteLine);
                GUI.Drawn.Clear();
                break;
            default:
                throw new InvalidDataException("Unknown scene command: " + line);
        }
    }
}
