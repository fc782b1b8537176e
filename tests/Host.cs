using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HideAndSeekMonster.Tests
{
    /// <summary>Runs the plug-in as the example host does: level, loader, frames, input and screen.</summary>
    internal static class Host
    {
        public const float Frame = 1f / 30f;
        private static StringWriter _log = new StringWriter();

        /// <summary>A fresh game: engine reset, the given config file text, the plug-in through the loader, the level.</summary>
        public static void Start(string config = "", Action? network = null)
        {
            LevelLoader.Unload();
            Photon.Pun.PhotonNetwork.Disconnect();
            Photon.Pun.PhotonNetwork.NickName = "Player";
            EngineLoop.Reset();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            MonsterCatalog.Invalidate();
            Console.SetOut(_log = new StringWriter());
            Paths.ConfigPath = Directory.CreateTempSubdirectory("hnsm").FullName;
            if (config != "") File.WriteAllText(ConfigFile, config);
            network?.Invoke();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            LevelLoader.Load();
            Frames(1);
        }

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        public static string Log => _log.ToString();

        public static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) EngineLoop.Step(Frame);
        }

        public static void Seconds(float s) => Frames(Mathf.CeilToInt(s / Frame));

        /// <summary>Runs frames in real time, as the other games do, until the condition holds (at most 20 s).</summary>
        public static void Until(Func<bool> done, string what)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out waiting for: " + what);
                Frames(1);
                System.Threading.Thread.Sleep(33);
            }
        }

        public static void RealSeconds(float s)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Until(() => clock.Elapsed.TotalSeconds >= s, s + " s");
        }

        public static void Press(params Key[] keys)
        {
            foreach (var k in keys) Keyboard.current[k].Press();
            Frames(1);
        }

        public static void Press(ButtonControl button)
        {
            button.Press();
            Frames(1);
        }

        public static void Click(string text)
        {
            GUI.QueueClick(text);
            Frames(1);
            Assert.StartsWith("clicked", GUI.LastClickResult);
            Frames(1);
        }

        /// <summary>Texts of the last OnGUI pass, one per line.</summary>
        public static string Screen => string.Join("\n", GUI.LastPass.Where(d => d.Kind != "texture").Select(d => d.Text));

        /// <summary>Starts a test-mode round from the F8 menu with the given monster and runs into the hunt.</summary>
        public static void TestRound(string monster, string config = "")
        {
            Start(config);
            Plugin.TestMode.Value = true;
            Plugin.SeekerChoosesMonster.Value = false;
            Press(Key.F8);
            Click(monster);
            Click("START ROUND");
            Seconds(3.5f);
        }

        public static PlayerAvatar Me => PlayerAvatar.instance;
    }
}
