/*
 * Resets the shared game state and boots a plugin the way the loader would; tests then read its
 * log and config folder and rewrite config lines. NewWorld has to run before the plugin's Awake:
 * it clears Harmony patches, ammo lists, H3MP fields, sent-packet lists and wrist-menu buttons
 * left by the previous test. It also points Paths at a new temporary folder. All of this state is
 * static, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using BepInEx;
using FistVR;
using H3MP;
using H3MP.Networking;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The host's part for one test: a new world and game-root folder, the loader putting the plugin
    // on a GameObject so its Awake runs, and the log kept for reading.
    static class Host
    {
        /// <summary>
        /// Replaced on every NewWorld, so Log only holds Console output written since the last
        /// reset.
        /// </summary>
        private static StringWriter _log;

        public static string Log { get { return _log.ToString(); } }
        public static string ConfigDir { get { return Paths.ConfigPath; } }

        public static T Start<T>(Action beforeAwake = null) where T : BaseUnityPlugin
        {
            NewWorld();
            // beforeAwake runs after the reset but before AddComponent, so files it writes are
            // already there when Awake reads its config.
            beforeAwake?.Invoke();
            var go = new GameObject(typeof(T).Name);
            // DontDestroyOnLoad keeps the plugin alive across the level loads the race tests
            // begin.
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }

        public static void NewWorld()
        {
            // UnpatchAll with no owner id removes every Harmony patch, not only ones made under
            // this id.
            new Harmony("tests.reset").UnpatchAll();
            EngineLoop.Reset();
            AM.STypeList.Clear();
            GM.CurrentPlayerBody = null;
            Mod.managerObject = null;
            Mod.registeredCustomPacketIDs.Clear();
            Array.Clear(Mod.customPacketHandlers);
            ThreadManager.host = false;
            GameManager.ID = 0;
            ClientSend.sent.Clear();
            ServerSend.sent.Clear();
            WristMenuAPI.CustomButtonsSection.Buttons.Clear();
            // A new folder named by a Guid means files from earlier tests are never seen;
            // ConfigPath is created once the new root is set.
            Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "dravirix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            _log = new StringWriter();
            Console.SetOut(_log);
        }

        // Rewrites one "Key = value" line of a config file, as a player editing it would.
        public static void EditConfig(string file, string key, string value)
        {
            string path = Path.Combine(ConfigDir, file);
            string[] lines = File.ReadAllLines(path);
            // The space after the key stops "Radius" from matching a longer key with the same
            // start, and every matching line is rewritten.
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " =", StringComparison.Ordinal)) lines[i] = key + " = " + value;
            File.WriteAllLines(path, lines);
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local position at zero relative to its parent.
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
