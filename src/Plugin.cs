/*
 * Finds which creature made each in-game sound effect and draws a marker for it on the player's
 * screen. A Harmony postfix on ZSFX.Play sorts the sound's object name into a General, Movement or
 * Combat group by keyword and drops the player's own sounds. It then hands the nearest non-player
 * Character within 3 m to Sounds.Register, which filters by distance and stores or refreshes an
 * Entry in the shared Sounds.Active dictionary, keyed by the creature's instance id. On every
 * repaint, OnGUI calls Overlay.Draw, which expires old entries, sorts the rest by distance and
 * draws a pulsing ring over the head or an arrow at a screen edge. Awake parses the keywords
 * before it applies the patch, because Classify reads them on every sound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoundPing
{
    // A creature makes a sound somewhere in the world. Patching ZSFX.Play gives the
    // position and the name of the sound, but not who made it.
    //
    // So if a creature is within a few metres of where the sound started, treat that creature
    // as the source.
    [BepInPlugin("ralvolix.soundping", "SoundPing", "0.3.2")]
    public class SoundPingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake and used by Dbg and Warn; it is null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound in Awake and read through .Value at the point of use, so most of these settings
        /// take effect on the next sound or frame. The keyword strings are the exception, because
        /// they are parsed only once.
        /// </summary>
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> HideOnScreenWithin;
        internal static ConfigEntry<float> MaxIconSize;
        internal static ConfigEntry<float> MinIconSize;
        internal static ConfigEntry<float> IconNearDistance;
        internal static ConfigEntry<float> BehindStart;
        internal static ConfigEntry<float> BehindFull;
        internal static ConfigEntry<int> MaxShown;
        internal static ConfigEntry<bool> ShowDistance;
        internal static ConfigEntry<bool> UseAudioMaxDistance;
        internal static ConfigEntry<bool> ShowSoundType;
        internal static ConfigEntry<bool> SoundTypeOnSeparateLine;
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Per-group switches and ranges; Classify reads the Enabled flags, and Register picks the
        /// MaxDistance entry matching the group Classify chose.
        /// </summary>
        internal static ConfigEntry<bool> GeneralEnabled;
        internal static ConfigEntry<bool> MovementEnabled;
        internal static ConfigEntry<bool> CombatEnabled;
        internal static ConfigEntry<float> GeneralMaxDistance;
        internal static ConfigEntry<float> MovementMaxDistance;
        internal static ConfigEntry<float> CombatMaxDistance;
        internal static ConfigEntry<string> GeneralKeywords;
        internal static ConfigEntry<string> MovementKeywords;
        internal static ConfigEntry<string> CombatKeywords;

        private void Awake()
        {
            Log = Logger;

            Duration = Config.Bind("General", "DurationSeconds", 3f,
                "How long a ping stays visible (it restarts when the creature makes another sound).");
            MaxShown = Config.Bind("General", "MaxCreaturesShown", 8,
                "Show at most this many creatures at once (nearest first).");
            ShowDistance = Config.Bind("General", "ShowDistance", true,
                "Append the distance in metres to the name label.");
            HideOnScreenWithin = Config.Bind("General", "HideOnScreenWithin", 8f,
                "Do not ping creatures that are on screen and closer than this (metres). 0 disables this.");
            ShowSoundType = Config.Bind("General", "ShowSoundType", true,
                "Show what kind of sound it was (idle, alerted, attack...) with the creature name.");
            SoundTypeOnSeparateLine = Config.Bind("General", "SoundTypeOnSeparateLine", false,
                "Put the sound type on a second line under the name instead of next to it.");
            UseAudioMaxDistance = Config.Bind("General", "UseSoundMaxDistance", true,
                "Also ignore sounds further away than the sound's own max audible distance.");
            DebugLog = Config.Bind("General", "DebugLog", false,
                "Write diagnostic lines to the BepInEx log (includes the names of sounds the first time they are seen).");

            GeneralEnabled = Config.Bind("General sounds", "Enabled", true,
                "Ping creatures for their calls: idle, alert, death and similar.");
            GeneralMaxDistance = Config.Bind("General sounds", "MaxDistance", 80f,
                "Ignore these sounds from creatures further away than this (metres).");
            GeneralKeywords = Config.Bind("General sounds", "SoundKeywords",
                "idle,alert,death,roar,howl,haul,shout,verse,overlay,scream,taunt",
                "Comma separated. A sound counts if its name contains one of these.");

            MovementEnabled = Config.Bind("Movement sounds", "Enabled", true,
                "Ping creatures for footsteps, crawling and landing.");
            MovementMaxDistance = Config.Bind("Movement sounds", "MaxDistance", 30f,
                "Ignore these sounds from creatures further away than this (metres).");
            MovementKeywords = Config.Bind("Movement sounds", "SoundKeywords",
                "footstep,crawl,_land,flap",
                "Comma separated. A sound counts if its name contains one of these.");

            CombatEnabled = Config.Bind("Combat sounds", "Enabled", true,
                "Ping creatures for their attack sounds (not weapon sounds, which the player shares).");
            CombatMaxDistance = Config.Bind("Combat sounds", "MaxDistance", 80f,
                "Ignore these sounds from creatures further away than this (metres).");
            CombatKeywords = Config.Bind("Combat sounds", "SoundKeywords",
                "attack,claw,bite,melee,slam,stomp,spit,fireball,coldball,launch,throw,punch,breath,nova,volley,shoot",
                "Comma separated. A sound counts if its name contains one of these.");

            MaxIconSize = Config.Bind("Look", "MaxIconSize", 72f, "Icon size in pixels for a close creature.");
            MinIconSize = Config.Bind("Look", "MinIconSize", 24f, "Smallest icon size in pixels for a far creature.");
            IconNearDistance = Config.Bind("Look", "IconNearDistance", 8f,
                "Creatures closer than this (metres) get the biggest icon. Beyond it the icon shrinks with distance.");
            BehindStart = Config.Bind("Look", "BehindStartAngle", 110f,
                "Off-screen creatures beyond this angle from your view direction are shown in a bottom corner instead of at the side.");
            BehindFull = Config.Bind("Look", "BehindFullAngle", 150f,
                "Beyond this angle (straight behind you) a down arrow at the bottom centre is shown instead.");

            // Turns the three comma-separated keyword settings into arrays now, before PatchAll,
            // so the postfix never runs with empty keyword lists.
            Sounds.ParseKeywords(GeneralKeywords.Value, MovementKeywords.Value, CombatKeywords.Value);

            // PatchAll finds the [HarmonyPatch] classes in this assembly, here ZsfxPlayPatch, and
            // from then on every ZSFX.Play runs its postfix.
            new Harmony("ralvolix.soundping").PatchAll();
            Sounds.Dbg("SoundPing 0.3.2 ready");
        }

        private void OnGUI()
        {
            // Unity can call OnGUI several times a frame; Draw itself ignores all but the Repaint
            // event. Any exception goes to Warn, so a drawing error is logged once instead of on
            // every call.
            try { Overlay.Draw(); }
            catch (Exception e) { Sounds.Warn(e); }
        }
    }

    /// <summary>
    /// One tracked creature. Ch, Name and Head are set when the entry is first created. Time, Range
    /// and Label are refreshed by each new sound. Dist, ScreenPoint and OnScreen are recomputed by
    /// Overlay.Draw on every repaint.
    /// </summary>
    internal class Entry
    {
        public Character Ch;
        public string Name;
        public string Label;
        /// <summary>
        /// Time.time of the creature's latest matched sound; Draw fades the marker from this moment
        /// and removes the entry once Duration has passed.
        /// </summary>
        public float Time;
        /// <summary>
        /// Height above the creature's origin, in metres, where the marker is anchored; see
        /// HeadOffset.
        /// </summary>
        public float Head;
        /// <summary>
        /// Effective distance limit for the sound that refreshed this entry, at least 1, used as
        /// the divisor when Draw fades far creatures.
        /// </summary>
        public float Range;
        public float Dist;
        /// <summary>
        /// Result of Camera.WorldToScreenPoint: x and y in pixels with y counted from the bottom, z
        /// the depth in front of the camera.
        /// </summary>
        public Vector3 ScreenPoint;
        public bool OnScreen;
    }

    internal enum SoundKind
    {
        General,
        Movement,
        Combat
    }

    internal static class Sounds
    {
        /// <summary>
        /// Shared between the patch, which adds and refreshes entries, and Overlay.Draw, which
        /// reads them and removes expired ones; keyed by Character.GetInstanceID so one creature
        /// has at most one marker.
        /// </summary>
        internal static readonly Dictionary<int, Entry> Active = new Dictionary<int, Entry>();
        private static bool _warned;
        private static bool _locTried;
        private static Type _locType;
        private static MethodInfo _locMethod;
        /// <summary>
        /// Each "soundname|kind" pair is logged only the first time it is seen, so debug output
        /// stays short while sounds repeat.
        /// </summary>
        private static readonly HashSet<string> _rangeLogged = new HashSet<string>();

        internal static void Dbg(string msg)
        {
            // The null check makes calls before Awake has bound DebugLog do nothing instead of
            // throwing.
            if (SoundPingPlugin.DebugLog != null && SoundPingPlugin.DebugLog.Value)
                SoundPingPlugin.Log.LogInfo(msg);
        }

        internal static void Warn(Exception e)
        {
            // Only the very first exception ever is logged; any later one, even a different error,
            // is silently dropped.
            if (_warned) return;
            _warned = true;
            SoundPingPlugin.Log.LogWarning("SoundPing error: " + e);
        }

        private static string[] Parse(string csv)
        {
            var list = new List<string>();
            // A null setting is treated as empty. Blank pieces are dropped, so " idle, ,alert "
            // yields ["idle", "alert"] and an empty string yields no keywords at all.
            foreach (string part in (csv ?? "").Split(','))
            {
                string s = part.Trim();
                if (s.Length > 0) list.Add(s);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Start empty so Classify matches nothing until ParseKeywords has run.
        /// </summary>
        private static string[] _generalKw = new string[0];
        private static string[] _movementKw = new string[0];
        private static string[] _combatKw = new string[0];

        internal static void ParseKeywords(string general, string movement, string combat)
        {
            _generalKw = Parse(general);
            _movementKw = Parse(movement);
            _combatKw = Parse(combat);
        }

        private static string LabelFor(SoundKind kind, string keyword)
        {
            // Every Combat keyword shows the same label, whichever word matched.
            if (kind == SoundKind.Combat) return "attack";
            // Known keywords map to a fixed display word, compared case-insensitively. A keyword
            // added in the config that is not listed here is shown as typed, so "Growl" would show
            // as "Growl".
            switch (keyword.ToLowerInvariant())
            {
                case "idle": return "idle";
                case "alert": case "alerted": return "alerted";
                case "death": return "death";
                case "roar": return "roar";
                case "howl": case "haul": return "howl";
                case "shout": return "shout";
                case "verse": return "idle";
                case "overlay": return "idle";
                case "footstep": return "footsteps";
                case "crawl": return "moving";
                case "_land": return "landing";
                case "flap": return "flying";
                default: return keyword;
            }
        }

        private static bool Match(string name, string[] words, out string hit)
        {
            // The first keyword in list order wins, so with the default General list a name
            // containing both "idle" and "howl" is labelled idle. The match is a case-insensitive
            // substring search anywhere in the name.
            foreach (string w in words)
            {
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hit = w;
                    return true;
                }
            }
            hit = null;
            return false;
        }

        // A keyword belonging to a disabled group is skipped, so "death" only counts when the
        // General group is on. Groups are checked in the order General, Combat, Movement.
        internal static bool Classify(string name, out SoundKind kind, out string label)
        {
            string hit;
            if (SoundPingPlugin.GeneralEnabled.Value && Match(name, _generalKw, out hit))
            {
                kind = SoundKind.General;
                label = LabelFor(kind, hit);
                return true;
            }
            if (SoundPingPlugin.CombatEnabled.Value && Match(name, _combatKw, out hit))
            {
                kind = SoundKind.Combat;
                label = LabelFor(kind, hit);
                return true;
            }
            if (SoundPingPlugin.MovementEnabled.Value && Match(name, _movementKw, out hit))
            {
                kind = SoundKind.Movement;
                label = LabelFor(kind, hit);
                return true;
            }
            kind = SoundKind.General;
            label = null;
            return false;
        }

        internal static Character NearestCreature(Vector3 pos, float radius)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            // Every collider touching the sphere is checked and mapped to its owning Character. A
            // creature with several colliders is simply compared several times with the same
            // distance.
            var cols = Physics.OverlapSphere(pos, radius);
            for (int i = 0; i < cols.Length; i++)
            {
                Character ch = cols[i].GetComponentInParent<Character>();
                if (ch == null || ch is Player) continue;
                // Compares squared distances from the Character's origin, not the collider, to the
                // sound; the order is the same as with real distances and needs no square root.
                float d = (ch.transform.position - pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = ch; }
            }
            // Null when no non-player Character has a collider within the radius; the patch then
            // drops the sound.
            return best;
        }

        private static string Localize(string token)
        {
            try
            {
                // The type and method lookup runs only once, on the first call, and is cached even
                // when it fails. After a failure every later call returns null at once.
                if (!_locTried)
                {
                    _locTried = true;
                    _locType = AccessTools.TypeByName("Localization");
                    if (_locType != null)
                        _locMethod = _locType.GetMethod("Localize", new Type[] { typeof(string) });
                }
                if (_locType == null || _locMethod == null) return null;

                object loc = null;
                // The instance is looked up on every call, first as a static field and then as a
                // static property named "instance", and the first non-null value is used.
                FieldInfo fi = AccessTools.Field(_locType, "instance");
                if (fi != null) loc = fi.GetValue(null);
                if (loc == null)
                {
                    PropertyInfo pi = AccessTools.Property(_locType, "instance");
                    if (pi != null) loc = pi.GetValue(null, null);
                }
                if (loc == null) return null;
                return _locMethod.Invoke(loc, new object[] { token }) as string;
            }
            catch { return null; }
        }

        private static string NameOf(Character ch)
        {
            string loc = Localize(ch.m_name);
            // A translation is used only if it is non-empty and does not start with '$' or '[';
            // otherwise the name comes from the GameObject. For example "Cave_Bat(Clone)" becomes
            // "Cave Bat".
            if (!string.IsNullOrEmpty(loc) && loc[0] != '$' && loc[0] != '[') return loc;
            return ch.gameObject.name.Replace("(Clone)", "").Replace('_', ' ').Trim();
        }

        // Top of the character's own solid colliders, above its origin.
        private static float HeadOffset(Character ch)
        {
            // Starts at the origin height, so colliders lying wholly below it never lower the
            // result.
            float originY = ch.transform.position.y, top = originY;
            foreach (var c in ch.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger) top = Mathf.Max(top, c.bounds.max.y);
            // If no enabled solid collider reaches more than 0.1 m above the origin, a fixed 1.5 m
            // is used. Otherwise 0.4 m of headroom is added and the result clamped to 0.8–8 m, so
            // a top 2 m up gives 2.4 m and a 12 m top gives 8 m.
            if (top <= originY + 0.1f) return 1.5f;
            return Mathf.Clamp(top - originY + 0.4f, 0.8f, 8f);
        }

        internal static void Register(Character ch, Vector3 soundPos, string sfxName, AudioSource src,
                                      SoundKind kind, string label)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;

            // The limit is the group's MaxDistance. With UseSoundMaxDistance on, it is lowered to
            // the AudioSource's own maxDistance when that is above 1. For example, Combat 80 with
            // a source max of 40 gives 40, while a missing source (-1) leaves 80.
            float max;
            switch (kind)
            {
                case SoundKind.Movement: max = SoundPingPlugin.MovementMaxDistance.Value; break;
                case SoundKind.Combat: max = SoundPingPlugin.CombatMaxDistance.Value; break;
                default: max = SoundPingPlugin.GeneralMaxDistance.Value; break;
            }
            float srcMax = src != null ? src.maxDistance : -1f;
            if (SoundPingPlugin.UseAudioMaxDistance.Value && srcMax > 1f)
                max = Mathf.Min(max, srcMax);
            // The log line is written only for the first sound of each name and kind, and before
            // the distance test, so sounds that turn out too far away still show up in the log
            // once.
            if (_rangeLogged.Add(sfxName + "|" + kind))
                Dbg("sound " + sfxName + " (" + kind + ", " + label + ") for " + ch.m_name +
                    ": AudioSource.maxDistance=" + srcMax.ToString("F0") + ", effective range=" + max.ToString("F0"));

            // Distance is measured from the player to where the sound started, not to the
            // creature; the creature position is used only later, when drawing.
            if (Vector3.Distance(local.transform.position, soundPos) > max) return;

            int id = ch.GetInstanceID();
            Entry e;
            // A new entry caches the name and head height once; a creature already tracked keeps
            // both and only has its timestamp, range and label refreshed, which restarts its fade.
            if (!Active.TryGetValue(id, out e))
            {
                e = new Entry { Ch = ch, Name = NameOf(ch), Head = HeadOffset(ch) };
                Active[id] = e;
            }
            e.Time = Time.time;
            // The floor of 1 keeps Draw's Dist / Range from dividing by zero when a limit is set
            // to 0 or less.
            e.Range = Mathf.Max(max, 1f);
            e.Label = label;
        }
    }

    [HarmonyPatch(typeof(ZSFX), "Play")]
    internal static class ZsfxPlayPatch
    {
        private static void Postfix(ZSFX __instance)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null) return;

                // Matching works on the object name without the "(Clone)" suffix that instantiated
                // objects get.
                string name = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                SoundKind kind;
                string label;
                // The cheap name test comes first, so sounds matching no enabled keyword return
                // before any component or physics search.
                if (!Sounds.Classify(name, out kind, out label)) return;

                // Sounds attached to any Player are skipped, whichever keyword they matched.
                if (__instance.GetComponentInParent<Player>() != null) return;

                Vector3 soundPos = __instance.transform.position;

                // Movement sounds that start within 2.5 m of the local player are dropped; squared
                // lengths are compared, so 2.5 is squared.
                if (kind == SoundKind.Movement &&
                    (local.transform.position - soundPos).sqrMagnitude < 2.5f * 2.5f) return;

                // Only a creature within 3 m of where the sound started is taken as its source;
                // otherwise the sound is ignored.
                Character ch = Sounds.NearestCreature(soundPos, 3f);
                if (ch == null) return;

                Sounds.Register(ch, soundPos, name, __instance.GetComponent<AudioSource>(), kind, label);
            }
            catch (Exception e) { Sounds.Warn(e); }
        }
    }

    internal static class Overlay
    {
        /// <summary>
        /// Reused on every repaint to avoid new allocations: _shown holds entries to draw this
        /// frame, _dead the keys to remove after the loop.
        /// </summary>
        private static readonly List<Entry> _shown = new List<Entry>();
        private static readonly List<int> _dead = new List<int>();

        private static Texture2D _ring, _dot, _tri;
        private static GUIStyle _label;
        // Horizontal offsets for the arrows along the bottom edge behind you.
        private static readonly float[] DownOffsets = { 0f, -190f, 190f, -380f, 380f };

        private static Texture2D MakeTex(Func<float, float, float> alphaAt)
        {
            // A 64×64 white texture whose alpha comes from the callback. Pixel centres are mapped
            // to u and v in -1..1, so pixel 0 gives about -0.98 and pixel 63 about 0.98, and alpha
            // is clamped to 0..1.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alphaAt(u, v))));
                }
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply();
            return t;
        }

        private static void Init()
        {
            // The textures and style are built lazily on the first drawn frame; GUI.skin can only
            // be read inside OnGUI, which Draw is called from.
            if (_ring != null) return;
            _ring = MakeTex((u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                // Alpha peaks at radius 0.85 and falls to zero 0.10 either side, giving a thin
                // ring from 0.75 to 0.95.
                return 1f - Mathf.Abs(d - 0.85f) / 0.10f;
            });
            _dot = MakeTex((u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                // Fully opaque out to radius 0.88, then fading to zero at the edge at radius 1, so
                // the dot has a soft rim.
                return (1f - d) / 0.12f;
            });
            // Arrow pointing the way the edge it sits on points.
            _tri = MakeTex((u, v) =>
            {
                // Half-width 0.5 × (0.9 - u) narrows to nothing at u = 0.9, the tip, and reaches
                // 0.8 at u = -0.7, where the second factor cuts off the base. The arrow therefore
                // points toward +u, to the right at rotation 0.
                float a = 0.8f * (0.9f - u) / 1.6f;
                float soft = Mathf.Clamp01((a - Mathf.Abs(v)) * 18f);
                return soft * Mathf.Clamp01((u + 0.7f) * 18f);
            });
            _label = new GUIStyle(GUI.skin.label);
            _label.normal.textColor = Color.white;
            // Overflow and no wrapping keep long labels on one line past the 320 px rectangles
            // Draw passes in.
            _label.clipping = TextClipping.Overflow;
            _label.wordWrap = false;
        }

        private static float IconSize(float dist)
        {
            // The near distance is at least 1 m. Size falls with the square root of distance
            // beyond it: with 8 m and 72 px, a creature 32 m away gets 72 × √(8/32) = 36 px, and
            // one 200 m away gets 14.4, clamped up to 24.
            float near = Mathf.Max(1f, SoundPingPlugin.IconNearDistance.Value);
            return Mathf.Clamp(
                SoundPingPlugin.MaxIconSize.Value * Mathf.Sqrt(near / Mathf.Max(dist, near)),
                SoundPingPlugin.MinIconSize.Value,
                SoundPingPlugin.MaxIconSize.Value);
        }

        // Text with a dark shadow so it reads against bright sand or snow.
        private static void DrawLabel(Rect r, string text, float alpha, int fontSize, TextAnchor anchor)
        {
            _label.fontSize = fontSize;
            _label.alignment = anchor;

            // The shadow is drawn first, offset 1.5 px down and right at 90% of the text's alpha,
            // so the white text sits on top of it.
            GUI.color = new Color(0f, 0f, 0f, alpha * 0.9f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, _label);

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(r, text, _label);

            // GUI.color is global state, so it is reset to keep later GUI drawing untinted.
            GUI.color = Color.white;
        }

        // Ring that spreads outwards one and a half times a second, with a steady dot at its centre.
        private static void DrawPing(float cx, float cy, float size, float alpha)
        {
            Color c = new Color(1f, 0.85f, 0.25f);
            // Phase runs 0→1 every 2/3 s. The ring grows from 0.6 to 1.5 × size while its alpha
            // falls from full to zero, so at phase 0.5 it is 1.05 × size at half alpha.
            float phase = (Time.time * 1.5f) % 1f;
            float s = size * (0.6f + phase * 0.9f);
            GUI.color = new Color(c.r, c.g, c.b, alpha * (1f - phase));
            GUI.DrawTexture(new Rect(cx - s / 2f, cy - s / 2f, s, s), _ring);
            GUI.color = new Color(c.r, c.g, c.b, alpha);
            float ds = size * 0.6f;
            GUI.DrawTexture(new Rect(cx - ds / 2f, cy - ds / 2f, ds, ds), _dot);
            GUI.color = Color.white;
        }

        private static void DrawArrow(float cx, float cy, float size, float rotation, float alpha)
        {
            Matrix4x4 old = GUI.matrix;
            // Rotates the GUI matrix around the arrow's centre, with positive angles clockwise on
            // screen: 0 points right, 90 down, 180 left, 45 down-right and 135 down-left. The old
            // matrix is restored after drawing.
            GUIUtility.RotateAroundPivot(rotation, new Vector2(cx, cy));
            GUI.color = new Color(1f, 0.85f, 0.25f, alpha);
            GUI.DrawTexture(new Rect(cx - size / 2f, cy - size / 2f, size, size), _tri);
            GUI.color = Color.white;
            GUI.matrix = old;
        }

        // Name is always present. The sound type (Idle / Alerted / Attack / ...) is added only
        // if ShowSoundType is on and we know one - it depends on the sound-name filter matching.
        private static string BuildText(Entry e)
        {
            // Distance is rounded to whole metres, so 12.6 m shows as "13 m".
            string dist = SoundPingPlugin.ShowDistance.Value
                ? " " + Mathf.RoundToInt(e.Dist) + " m"
                : "";
            if (SoundPingPlugin.ShowSoundType.Value && !string.IsNullOrEmpty(e.Label))
            {
                return SoundPingPlugin.SoundTypeOnSeparateLine.Value
                    ? e.Name + dist + "\n" + e.Label
                    : e.Name + " (" + e.Label + ")" + dist;
            }
            return e.Name + dist;
        }

        internal static void Draw()
        {
            // Only the Repaint event draws. Skipping Layout and input events keeps rings, arrows
            // and counters from being handled twice in one frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (Sounds.Active.Count == 0) return;

            Player local = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (local == null || cam == null) return;

            Init();

            float now = Time.time;
            // Never below 0.5 s, so a Duration of 0 cannot make the fade below divide by zero.
            float duration = Mathf.Max(0.5f, SoundPingPlugin.Duration.Value);

            _shown.Clear();
            _dead.Clear();

            foreach (var kv in Sounds.Active)
            {
                Entry e = kv.Value;
                // Entries whose creature is gone or whose last sound is older than Duration are
                // collected here. They are removed after the loop, because a Dictionary cannot
                // change while it is being enumerated.
                if (e.Ch == null || now - e.Time > duration) { _dead.Add(kv.Key); continue; }

                e.Dist = Vector3.Distance(local.transform.position, e.Ch.transform.position);
                Vector3 head = e.Ch.transform.position + Vector3.up * e.Head;
                e.ScreenPoint = cam.WorldToScreenPoint(head);
                // In view only if the head point is in front of the camera (z above 0.1) and
                // inside the screen rectangle; points behind the camera can project to
                // valid-looking x and y.
                e.OnScreen = e.ScreenPoint.z > 0.1f &&
                    e.ScreenPoint.x >= 0f && e.ScreenPoint.x <= Screen.width &&
                    e.ScreenPoint.y >= 0f && e.ScreenPoint.y <= Screen.height;

                // Near on-screen creatures are left out before sorting, so they take no place in
                // the MaxShown limit; a HideOnScreenWithin of 0 hides none.
                if (e.OnScreen && e.Dist < SoundPingPlugin.HideOnScreenWithin.Value) continue;
                _shown.Add(e);
            }
            foreach (int id in _dead) Sounds.Active.Remove(id);
            if (_shown.Count == 0) return;

            _shown.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            // After sorting nearest first, only the first MaxShown entries are drawn, and always
            // at least one.
            int cnt = Mathf.Min(_shown.Count, Mathf.Max(1, SoundPingPlugin.MaxShown.Value));

            float w = Screen.width, h = Screen.height;
            int left = 0, right = 0, down = 0, upLeft = 0, upRight = 0;

            for (int i = 0; i < cnt; i++)
            {
                Entry e = _shown[i];
                // Fades linearly to zero over Duration: 1.5 s into a 3 s duration gives 0.5.
                // "closeness" is 0 at the creature's position and 1 at or beyond the entry's
                // Range.
                float fresh = Mathf.Clamp01(1f - (now - e.Time) / duration);
                float closeness = Mathf.Clamp01(e.Dist / e.Range);
                float size = IconSize(e.Dist);
                // The text fades to half strength and its size falls from 20 to 13 pt as closeness
                // goes from 0 to 1. The icon and arrow themselves use only fresh.
                float alpha = fresh * Mathf.Lerp(1f, 0.5f, closeness);
                int fontSize = Mathf.RoundToInt(Mathf.Lerp(20f, 13f, closeness));

                string text = BuildText(e);
                bool twoLines = text.IndexOf('\n') >= 0;
                // Height allows 1.5 × font size per line, so two lines at 20 pt take 60 px.
                float textH = (twoLines ? 2 : 1) * fontSize * 1.5f;

                if (e.OnScreen)
                {
                    // The marker and its name together stay above the creature's head, not
                    // over it. DrawPing is a ring plus a dot that is 0.6 x size across, hence
                    // the 0.6 factor.
                    float x = e.ScreenPoint.x;
                    // Screen y counts from the bottom but GUI y from the top, hence
                    // h - ScreenPoint.y. The marker's centre is then lifted by 0.6 × size.
                    float y = h - e.ScreenPoint.y - size * 0.6f;
                    DrawPing(x, y, size, fresh);
                    DrawLabel(new Rect(x - 160, y - size * 0.8f - textH, 320, textH),
                              text, alpha, fontSize, TextAnchor.LowerCenter);
                    continue;
                }

                // Both directions are flattened onto the ground plane, so the angle ignores
                // height. When the camera looks straight down or the creature is directly above
                // it, a vector is near zero and no arrow is drawn.
                Vector3 fwd = cam.transform.forward; fwd.y = 0f;
                Vector3 to = e.Ch.transform.position - cam.transform.position; to.y = 0f;
                if (fwd.sqrMagnitude < 0.0001f || to.sqrMagnitude < 0.0001f) continue;

                float ang = Vector3.SignedAngle(fwd, to, Vector3.up); // + = to the player's right
                float abs = Mathf.Abs(ang);
                bool rightSide = ang > 0f;
                bool beyondStart = abs >= SoundPingPlugin.BehindStart.Value;
                bool atFullBehind = abs >= SoundPingPlugin.BehindFull.Value;
                float arrowSize = size * 0.8f;

                // Within BehindStartAngle the arrow sits at the left or right edge. Each side has
                // its own counter, so rows stack down from 34% of the height, 72 px apart.
                if (!beyondStart)
                {
                    int row = rightSide ? right++ : left++;
                    float x = rightSide ? w - 44f : 44f;
                    float y = h * 0.34f + row * 72f;
                    DrawArrow(x, y, arrowSize, rightSide ? 0f : 180f, fresh);
                    DrawLabel(rightSide
                        ? new Rect(x - arrowSize / 2f - 8f - 320f, y - textH / 2f, 320f, textH)
                        : new Rect(x + arrowSize / 2f + 8f, y - textH / 2f, 320f, textH),
                        text, alpha, fontSize, rightSide ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                }
                else if (atFullBehind)
                {
                    // Directly behind you: point down at the bottom centre.
                    int slot = down++;
                    // Arrows behind you sit 80 px above the bottom edge, spread sideways by the
                    // cycling DownOffsets slot, with the label above the arrow.
                    float x = w / 2f + DownOffsets[slot % DownOffsets.Length];
                    float y = h - 80f;
                    DrawArrow(x, y, arrowSize, 90f, fresh);
                    DrawLabel(new Rect(x - 160, y - arrowSize / 2f - 6f - textH, 320, textH),
                              text, alpha, fontSize, TextAnchor.LowerCenter);
                }
                else
                {
                    // Between the two angles the arrow sits in a bottom corner pointing diagonally
                    // down. The rows for each corner stack upward from 90 px above the bottom, 72
                    // px apart.
                    int row = rightSide ? upRight++ : upLeft++;
                    float x = rightSide ? w - 60f : 60f;
                    float y = h - 90f - row * 72f;
                    DrawArrow(x, y, arrowSize, rightSide ? 45f : 135f, fresh);
                    DrawLabel(rightSide
                        ? new Rect(x - arrowSize / 2f - 8f - 320f, y - textH / 2f, 320f, textH)
                        : new Rect(x + arrowSize / 2f + 8f, y - textH / 2f, 320f, textH),
                        text, alpha, fontSize, rightSide ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                }
            }
        }
    }
}
