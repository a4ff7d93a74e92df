/*
 * Tests the SoundPing plug-in by driving the example's Program with scene lines and reading what
 * it prints. World loads the plug-in once per process, and each test class instance re-places the
 * player and camera, clears Sounds.Active and hides the previous creatures. Settings changed
 * through Set are restored in Dispose, so every test starts from the values read out of the edited
 * settings file. Output is read from one shared console writer, which is why the order of Run
 * calls and clears matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SoundPing;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics and is patched once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundPing.Tests
{
    /// <summary>Loads the plug-in once through the example, with a settings file a user has edited.</summary>
    internal static class World
    {
        /// <summary>
        /// Must match the path BaseUnityPlugin builds from the plug-in's GUID, or the edited values
        /// would never be read.
        /// </summary>
        internal const string ConfigPath = "BepInEx/config/ralvolix.soundping.cfg";
        internal static readonly StringWriter Out = new StringWriter();
        internal static readonly string LoadLog;

        static World()
        {
            Directory.CreateDirectory("BepInEx/config");
            // Written before Program.Load because ConfigFile reads the file in the plug-in's
            // constructor; a later write would be overwritten by Bind. The lowercase "true" comes
            // back as "True", since Bind rewrites values through Convert.ToString.
            File.WriteAllText(ConfigPath, "[General]\nDebugLog = true\n\n[Movement sounds]\nMaxDistance = 20\n");
            // Every log line and every GUI.Drawn line printed by a frame goes through Console, so
            // this one writer captures both.
            Console.SetOut(Out);
            Program.Load();
            // Kept apart from Out, which later Run calls clear.
            LoadLog = Out.ToString();
        }

        /// <summary>Runs scene lines through the example and returns what they printed.</summary>
        internal static string Run(params string[] lines)
        {
            // Clearing first makes the result hold only these lines, not earlier tests' output.
            Out.GetStringBuilder().Clear();
            foreach (string line in lines) Program.Run(line);
            return Out.ToString();
        }
    }

    public class SoundPingTests : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public SoundPingTests()
        {
            // Destroy only flags objects, so ids of already killed creatures can be killed again
            // without harm; the dictionary keeps them until a new creature reuses the id.
            foreach (string id in Program.Creatures.Keys) World.Run("kill " + id);
            Sounds.Active.Clear();
            // Each run adds another Player object and repoints m_localPlayer to it; the camera is
            // reused through Camera.main, looking along +z from 2 m up.
            World.Run("player 0 0 0", "camera 0 2 0 0 0 1");
        }

        public void Dispose() => _undo.ForEach(undo => undo());

        /// <summary>
        /// The old value is captured per call and put back by Dispose.
        /// </summary>
        private void Set<T>(ConfigEntry<T> setting, T value)
        {
            T old = setting.Value;
            setting.Value = value;
            _undo.Add(() => setting.Value = old);
        }

        private static Character Creature(string id) => Program.Creatures[id].GetComponent<Character>();
        private static Entry Only() => Sounds.Active.Values.Single();

        private static bool Classify(string name, out string label) => Sounds.Classify(name, out _, out label);

        [Fact]
        public void Load_BindsSettingsFromTheEditedFileParsesKeywordsAndPatches()
        {
            Assert.Contains("SoundPing 0.3.2 ready", World.LoadLog);
            Assert.Equal(20f, SoundPingPlugin.MovementMaxDistance.Value);
            Assert.Equal(80f, SoundPingPlugin.GeneralMaxDistance.Value);
            string file = File.ReadAllText(World.ConfigPath);
            // The file also gains sections and defaults that were not in the edited file, such as
            // Combat sounds.
            Assert.Contains("DebugLog = True", file);
            Assert.Contains("[Combat sounds]", file);
            Assert.Contains("DurationSeconds = 3", file);
            Assert.True(Classify("sfx_wolf_attack", out _));
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZSFX), "Play")).Postfixes);
        }

        [Fact]
        public void FindSource_RegistersTheNearestCreatureAndRefreshesItsEntry()
        {
            // The far wolf is also in reach, but the test expects the one at the sound's position
            // to be chosen.
            World.Run("creature wolf Wolf(Clone) 20 0 5 1.2", "creature far Wolf(Clone) 22 0 5 1.2",
                      "sound sfx_wolf_idle(Clone) 20 0.5 5");
            Assert.Same(Creature("wolf"), Only().Ch);
            Assert.Equal("idle", Only().Label);
            float first = Only().Time;

            World.Run("wait 1", "sound sfx_wolf_attack(Clone) 20 0.5 5");
            Assert.Equal("attack", Only().Label);
            // Time.time only grows across tests, so the check is relative to the first entry's
            // time: refreshing moves it on by the 1 s waited.
            Assert.Equal(first + 1f, Only().Time);
        }

        [Fact]
        public void ShowMarkers_TheExampleSceneDrawsEachKindOfMarker()
        {
            string output = World.Run(File.ReadAllLines("scene.txt"));
            output = output.Substring(output.IndexOf("DrawTexture"));
            Assert.Matches(@"DrawTexture \d+ .* rotated 0\nDrawTexture \d+ .* rotated 0\n.*""Troll \(idle\) 20 m"".*LowerCenter", output);
            Assert.Matches(@"rotated 0\n.*""Grey Wolf \(attack\) 21 m"".*MiddleRight", output);
            Assert.Matches(@"rotated 135\n.*""Greyling \(footsteps\) 14 m"".*MiddleLeft", output);
            Assert.Matches(@"rotated 90\n.*""Cave Bat \(alerted\) 25 m"".*LowerCenter", output);
            Assert.DoesNotContain("Deer", output);
            // After the troll is killed, the second frame draws the other three, faded by a third.
            string second = output.Substring(output.LastIndexOf("Troll"));
            Assert.Equal(3, second.Split("rgba(1, 0.85, 0.25, 0.67)").Length - 1);
        }

        [Fact]
        public void NameCreature_TranslatedNameElseObjectName()
        {
            World.Run("word enemy_troll Troll", "creature troll Troll(Clone) 0 0 20 3 $enemy_troll",
                      "creature bat Cave_Bat(Clone) 0 3 -25 0.8 $enemy_bat",
                      "sound sfx_troll_idle 0 1 20", "sound sfx_bat_alert 0 3.5 -25");
            Assert.Equal(new[] { "Cave Bat", "Troll" }, Sounds.Active.Values.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void LabelText_FollowsTheThreeSettings()
        {
            World.Run("creature troll Troll(Clone) 0 0 20 3", "sound sfx_troll_idle 0 1 20");
            Assert.Contains("\"Troll(Clone) (idle) 20 m\"", World.Run("frame"));
            Set(SoundPingPlugin.SoundTypeOnSeparateLine, true);
            Assert.Contains("\"Troll(Clone) 20 m\\nidle\"", World.Run("frame"));
            Set(SoundPingPlugin.ShowDistance, false);
            Set(SoundPingPlugin.ShowSoundType, false);
            Assert.Contains("\"Troll(Clone)\"", World.Run("frame"));
        }

        [Fact]
        public void Diagnostics_LogsEachNewSoundOnceAndOnlyTheFirstError()
        {
            World.Run("creature wolf Wolf(Clone) 20 0 5 1.2");
            // The same sound twice must log a single line; the effective range is the sound's own
            // 40 m here.
            string log = World.Run("sound sfx_wolf_bite 20 0.5 5 40", "sound sfx_wolf_bite 20 0.5 5 40");
            Assert.Equal("[Info] SoundPing: sound sfx_wolf_bite (Combat, attack) for Wolf(Clone): " +
                         "AudioSource.maxDistance=40, effective range=40\n", log);

            World.Out.GetStringBuilder().Clear();
            // A null name makes the postfix fail; the second identical failure must print nothing.
            new GameObject(null).AddComponent<ZSFX>().Play();
            Assert.StartsWith("[Warning] SoundPing: SoundPing error: System.NullReferenceException", World.Out.ToString());
            World.Out.GetStringBuilder().Clear();
            new GameObject(null).AddComponent<ZSFX>().Play();
            Assert.Equal("", World.Out.ToString());
        }

        [Fact]
        public void Keywords_BlankPiecesAndAnEmptyListAreDropped()
        {
            // ParseKeywords replaces the keyword lists for all later tests, so the settings' own
            // lists are parsed again on Dispose.
            _undo.Add(() => Sounds.ParseKeywords(SoundPingPlugin.GeneralKeywords.Value,
                SoundPingPlugin.MovementKeywords.Value, SoundPingPlugin.CombatKeywords.Value));
            Sounds.ParseKeywords(" idle, ,alert ", "", "bite");
            Assert.True(Classify("sfx_wolf_alert", out string label));
            Assert.Equal("alerted", label);
            Assert.False(Classify("sfx_wolf_footstep", out _));
            Assert.False(Classify("sfx_wolf", out _));
        }

        [Fact]
        public void Classify_GroupOrderKeywordOrderDisabledGroupAndLabels()
        {
            string label;
            // Expected group precedence: General over Combat, and Combat over Movement in the next
            // case.
            Assert.True(Sounds.Classify("sfx_attack_idle", out SoundKind kind, out label));
            Assert.Equal((SoundKind.General, "idle"), (kind, label));
            Sounds.Classify("sfx_footstep_bite", out kind, out label);
            Assert.Equal((SoundKind.Combat, "attack"), (kind, label));
            Classify("sfx_wolf_howl_idle", out label);
            Assert.Equal("idle", label);
            Classify("sfx_verse", out label);
            Assert.Equal("idle", label);
            Classify("sfx_bird_flap", out label);
            Assert.Equal("flying", label);
            Classify("sfx_troll_taunt", out label);
            Assert.Equal("taunt", label);

            // With General off, the same name falls through to Combat, and a name matching no
            // enabled group is not classified.
            Set(SoundPingPlugin.GeneralEnabled, false);
            Sounds.Classify("sfx_attack_idle", out kind, out label);
            Assert.Equal((SoundKind.Combat, "attack"), (kind, label));
            Assert.False(Classify("sfx_wolf_death", out _));
        }

        [Fact]
        public void Drops_PlayerSoundsNearFootstepsAndSoundsWithNoCreatureNear()
        {
            // Dropped in turn: a sound parented to the player, a footstep 1.5 m from the player's
            // box, and an idle 3.5 m from the boar's box, which the test expects to count as no
            // creature near. The footstep at the boar itself is then kept.
            World.Run("creature wolf Wolf(Clone) 2 0 0 1", "creature boar Boar(Clone) 10 0 10 1",
                      "sound sfx_wolf_idle 2 0 0 500 player",
                      "sound sfx_footstep_wolf 2 0 0",
                      "sound sfx_boar_idle 14 0 10");
            Assert.Empty(Sounds.Active);
            World.Run("sound sfx_footstep_boar 10 0 10");
            Assert.Same(Creature("boar"), Only().Ch);
        }

        [Fact]
        public void Range_GroupMaxDistanceLoweredToTheSoundsOwn()
        {
            // Each is out of range: 25 m against Movement's edited 20, 90 m against General's 80,
            // and 50 m against the sound's own 40.
            World.Run("creature a Boar(Clone) 0 0 25 1", "creature b Troll(Clone) 0 0 90 3", "creature c Wolf(Clone) 0 0 50 1",
                      "sound sfx_footstep 0 0 25", "sound sfx_idle 0 0 90", "sound sfx_attack 0 0 50 40");
            Assert.Empty(Sounds.Active);

            // Without the sound's own maxDistance the group range of 80 applies, so 50 m is in
            // reach.
            Set(SoundPingPlugin.UseAudioMaxDistance, false);
            World.Run("sound sfx_attack 0 0 50 40");
            Assert.Same(Creature("c"), Only().Ch);
            Assert.Equal(80f, Only().Range);
        }

        [Fact]
        public void Draw_RemovesExpiredEntriesAndCreaturesThatAreGone()
        {
            // With DurationSeconds = 3 the boar's entry is 3.5 s old at the frame and is removed,
            // while the wolf's, 1.5 s old, stays; killing the wolf then empties the list.
            World.Run("creature a Boar(Clone) 0 0 20 1", "creature b Wolf(Clone) 5 0 20 1",
                      "sound sfx_boar_idle 0 0 20", "wait 2", "sound sfx_wolf_idle 5 0 20", "wait 1.5", "frame");
            Assert.Same(Creature("b"), Only().Ch);
            World.Run("kill b", "frame");
            Assert.Empty(Sounds.Active);
        }

        [Fact]
        public void Draw_ShowsTheNearestMaxCreaturesAndHidesNearOnScreenOnes()
        {
            // With room for two, the test expects the boar 5 m ahead and on screen to be hidden
            // without using a place, so the wolf behind and the deer at 20 m are shown and the
            // troll at 40 m is not.
            Set(SoundPingPlugin.MaxShown, 2);
            World.Run("creature near Boar(Clone) 0 0 5 1", "creature behind Wolf(Clone) 0 0 -5 1",
                      "creature mid Deer(Clone) 0 0 20 1", "creature far Troll(Clone) 0 0 40 3",
                      "sound sfx_boar_idle 0 0 5", "sound sfx_wolf_idle 0 0 -5",
                      "sound sfx_deer_idle 0 0 20", "sound sfx_troll_idle 0 0 40");
            string output = World.Run("frame");
            // Distinct keeps one entry per label text from the frame's output.
            Assert.Equal(new[] { "Wolf(Clone) (idle) 5 m", "Deer(Clone) (idle) 20 m" },
                output.Split('\n').Where(l => l.StartsWith("Label")).Select(l => l.Split('"')[1]).Distinct());
        }
    }
}
