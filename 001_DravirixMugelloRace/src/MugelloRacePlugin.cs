using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using Sodalite;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dravirix.MugelloRace
{
    [BepInPlugin(Guid, "Race Leaderboard", "1.0.0")]
    [BepInProcess("h3vr.exe")]
    [BepInDependency("VIP.TommySoucy.H3MP", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.SoftDependency)]
    public class MugelloRacePlugin : BaseUnityPlugin
    {
        public const string Guid = "Dravirix.RaceLeaderboard";

        // GUID the plugin had before it was renamed.
        // Kept only so anyone upgrading keeps their settings.
        private const string LegacyGuid = "Dravirix.MugelloRace";

        public static MugelloRacePlugin Instance;
        public static ManualLogSource Log;
        public static string PluginDir;
        public static string DataDir;     // writable data: leaderboards (BepInEx/config/<guid>)

        public static ConfigEntry<bool> CfgEnabled;
        public static ConfigEntry<int> CfgMaxEntries;
        public static ConfigEntry<string> CfgName;
        public static ConfigEntry<bool> CfgDebugGates;
        public static ConfigEntry<float> CfgBoardRight;
        public static ConfigEntry<float> CfgBoardForward;
        public static ConfigEntry<float> CfgBoardDown;
        public static ConfigEntry<float> CfgBoardScale;
        public static ConfigEntry<bool> CfgBoardStartVisible;
        public static ConfigEntry<bool> CfgBoardDepthTested;
        public static ConfigEntry<float> CfgBoardBackground;
        public static ConfigEntry<float> CfgBoardBgScaleX;
        public static ConfigEntry<float> CfgBoardBgScaleY;
        public static ConfigEntry<bool> CfgBoardOnTop;
        public static ConfigEntry<bool> CfgCjkFallback;
        public static ConfigEntry<string> CfgCjkFont;
        public static ConfigEntry<bool> CfgAutoFitPanel;
        public static ConfigEntry<float> CfgPanelMargin;

        // Name of the scene most recently loaded.
        private static string _pendingScene;

        /// <summary>
        /// Point DataDir at BepInEx\config\<guid> and carry the old leaderboard file from the
        /// plugin folder over once. Done once, when the plugin boots.
        /// </summary>
        private static void SetupDataDir()
        {
            try
            {
                var dir = Path.Combine(BepInEx.Paths.ConfigPath, Guid);
                Directory.CreateDirectory(dir);
                DataDir = dir;

                // Carry the old single Mugello board over once, rather than making an existing
                // MugelloRace player start again from nothing.
                var legacy = Path.Combine(PluginDir, "leaderboard.txt");
                var target = Path.Combine(dir, "leaderboard.txt");
                // The copy happens only while the new file does not yet exist, so later runs never
                // replace newer times with the old board.
                if (File.Exists(legacy) && !File.Exists(target))
                {
                    File.Copy(legacy, target);
                }

                Log.LogInfo("leaderboard data: " + dir);
            }
            catch (System.Exception e)
            {
                Log.LogWarning("data dir failed, falling back to the plugin folder: " + e.Message);
                // On any failure DataDir points at the plugin folder, so leaderboard code always
                // has a non-null directory to use.
                DataDir = PluginDir;
            }
        }

        /// <summary>
        /// Copy the old MugelloRace.cfg to the new name once, so upgrading keeps existing
        /// settings. The old file is not removed, and a failed copy falls through to fresh defaults.
        /// </summary>
        private static void MigrateLegacyConfig()
        {
            try
            {
                var cfgDir = BepInEx.Paths.ConfigPath;
                var oldCfg = Path.Combine(cfgDir, LegacyGuid + ".cfg");
                var newCfg = Path.Combine(cfgDir, Guid + ".cfg");
                // Copies only when the new file is absent, so a player's current settings are
                // never overwritten by the old file.
                if (!File.Exists(oldCfg) || File.Exists(newCfg))
                {
                    return;
                }

                File.Copy(oldCfg, newCfg);
                // The appended line starts with '#', which BepInEx config files treat as a
                // comment, so it does not affect parsing.
                File.AppendAllText(newCfg, System.Environment.NewLine + "# migrated from " + LegacyGuid + ".cfg (plugin renamed, GUID unchanged in spirit)" + System.Environment.NewLine);
            }
            catch
            {
            }
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Runs before any Config.Bind below, so the copied file is the one the new GUID's
            // config holds; binding first would write defaults under the new name and the copy
            // would then be skipped. The loader read the config before Awake, so it is read again.
            MigrateLegacyConfig();
            if (File.Exists(Config.ConfigFilePath)) Config.Reload();

            try
            {
                // PluginDir must be set before SetupDataDir, which reads it for the legacy
                // leaderboard path and as the fallback DataDir.
                PluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch (System.Exception e)
            {
                Log.LogWarning("plugin dir unresolved: " + e.Message);
                PluginDir = ".";
            }

            SetupDataDir();

            CfgEnabled = Config.Bind("General", "Enabled", true, "Enable lap timing on the Mugello map.");
            CfgMaxEntries = Config.Bind("Leaderboard", "MaxEntries", 20, "How many leaderboard rows to keep and show.");
            CfgName = Config.Bind("Race", "PlayerName", "Racer", "Name shown on the leaderboard.");
            CfgDebugGates = Config.Bind("Race", "DebugGates", false, "Show the nearest gate and your offset from it on the board (for diagnosing checkpoints).");
            // Subscribed after the config entries it reads are bound; OnSceneLoaded reads
            // CfgEnabled, so moving this above the binding would fail on the first load.
            SceneManager.sceneLoaded += OnSceneLoaded;

            // "Leaderboard" button on the FVR wrist menu (Sodalite powers the menu).
            // Soft dependency: if Sodalite is missing, skip the button and keep the rest of the plugin.
            try
            {
                // Patching runs before the Display entries are bound, so a wrist menu Awake during
                // patching would see those entries still null.
                Harmony.CreateAndPatchAll(typeof(WristMenuPatch));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("wrist menu patch failed (Sodalite missing?): " + e.Message);
            }

            CfgBoardRight = Config.Bind("Display", "OffsetRight", 0.19f, "Head board offset to the player's right, in metres.");
            CfgBoardForward = Config.Bind("Display", "OffsetForward", 0.62f, "Head board distance in front of the eyes, in metres.");
            CfgBoardDown = Config.Bind("Display", "OffsetDown", 0.13f, "Head board offset below the eye line, in metres.");
            CfgBoardScale = Config.Bind("Display", "CharacterSize", 0.0026f, "Text size of the head board (0.0026 = ~1.7 cm glyphs).");
            CfgBoardStartVisible = Config.Bind("Display", "StartVisible", false, "Show the head board as soon as a race scene loads (otherwise use the wrist menu button).");
            CfgBoardDepthTested = Config.Bind("Display", "DepthTested", true, "Only used when AlwaysOnTop = false: true = hidden by walls/terrain, false = drawn on top.");
            CfgBoardBackground = Config.Bind("Display", "BackgroundOpacity", 0.55f, new ConfigDescription(
                "Opacity of the dark plate behind the text (0 = no plate, 1 = solid black).",
                new AcceptableValueRange<float>(0f, 1f)));
            CfgBoardBgScaleX = Config.Bind("Display", "BackgroundScaleX", 1f, new ConfigDescription(
                "Backdrop width multiplier (1 = snug around the text).",
                new AcceptableValueRange<float>(0.2f, 3f)));
            CfgBoardBgScaleY = Config.Bind("Display", "BackgroundScaleY", 1f, new ConfigDescription(
                "Backdrop height multiplier (1 = snug around the text).",
                new AcceptableValueRange<float>(0.2f, 3f)));
            CfgAutoFitPanel = Config.Bind("Display", "AutoFitBoardPanel", true, "Resize the in-map backing panel (MR_BOARD_BACK) to the rendered text at runtime. false = keep the panel exactly as authored in Unity.");
            CfgPanelMargin = Config.Bind("Display", "BoardPanelMargin", 0.25f, "Margin in metres left around the text when AutoFitBoardPanel is on.");
            CfgCjkFallback = Config.Bind("Display", "CJKFallback", true, "If the board text contains non-ASCII characters (Chinese etc.), render it with an OS font instead of the LED face - the LED font is ASCII only.");
            CfgCjkFont = Config.Bind("Display", "CJKFontName", "Microsoft YaHei UI", "OS font used for the CJK fallback (falls back to Microsoft YaHei / SimHei / SimSun / Segoe UI).");
            CfgBoardOnTop = Config.Bind("Display", "AlwaysOnTop", true, "true = the board and its backdrop draw in front of walls and terrain, false = they get occluded.");

            Log.LogInfo("Race leaderboard loaded, watching for race scenes.");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Remembers the loaded scene's name and starts waiting for the profile's start gate.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Checked at each load, so toggling Enabled takes effect on the next scene without a
            // restart; a director already running is not stopped.
            if (!CfgEnabled.Value) return;
            _pendingScene = scene.name;
            // A wait still polling for the previous scene would start the race with that scene's profile.
            StopAllCoroutines();
            StartCoroutine(AttachWhenReady());
        }

        /// <summary>
        /// Polls for the profile's start gate for up to 30 s and, once it is there, starts a
        /// RaceDirector unless one is already running.
        /// </summary>
        private IEnumerator AttachWhenReady()
        {
            // Reads _pendingScene at the first step, so a scene loaded before this coroutine
            // starts overwrites the name it will use.
            var profile = TrackProfile.LoadForScene(_pendingScene);

            // 120 polls at 0.25 s each give the 30 s window; if the start gate never appears the
            // coroutine ends silently and no RaceDirector is created for that scene.
            for (var i = 0; i < 120; i++)
            {
                if (FindByName(profile.StartGate) != null)
                {
                    // Only one director at a time: it survives scene loads, so a later scene
                    // reuses the existing one rather than starting a second, and hands it its
                    // profile when the track differs.
                    if (UnityEngine.Object.FindObjectOfType<RaceDirector>() == null)
                    {
                        var go = new GameObject("RaceDirector");
                        // Kept across loads so timing and the head board outlive scene changes;
                        // this is also why the duplicate check above is needed.
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        go.AddComponent<RaceDirector>().Begin(profile);
                    }
                    else
                    {
                        var running = UnityEngine.Object.FindObjectOfType<RaceDirector>();
                        if (running.Profile.Id != profile.Id) running.Begin(profile);
                    }

                    yield break;
                }

                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>Find an active scene object by name.</summary>
        public static GameObject FindByName(string name)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets, hence the scene and
            // active checks below; the first match in enumeration order wins when names repeat.
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null) continue;
                if (t.name != name) continue;
                // Prefab and asset transforms have no valid scene, so this keeps the match to
                // objects actually placed in a loaded scene.
                if (!t.gameObject.scene.IsValid()) continue;
                if (!t.gameObject.activeInHierarchy) continue;
                return t.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Adds a "Leaderboard" button to the FVR wrist menu. Clicking it toggles the head-board
        /// display. Separate harmony patch so a Sodalite failure here can't break the rest of the plugin.
        /// </summary>
        private static class WristMenuPatch
        {
            private const string ButtonText = "Leaderboard";

            [HarmonyPatch(typeof(FVRWristMenu2), "Awake")]
            [HarmonyPostfix]
            public static void AddButton(FVRWristMenu2 __instance)
            {
                try
                {
                    var buttons = WristMenuAPI.CustomButtonsSection.Buttons;
                    // Guard against adding the button twice (e.g. if Awake fires more than once).
                    foreach (var b in buttons)
                    {
                        // Matching is by text only, so any other button labelled exactly
                        // "Leaderboard" also suppresses this one.
                        if (b != null && b.Text == ButtonText) return;
                    }

                    buttons.Add(new WristMenuButton(ButtonText, OnClick));
                }
                catch (System.Exception e)
                {
                    Log.LogWarning("wrist menu button failed: " + e.Message);
                }
            }

            private static void OnClick(object sender, ButtonClickEventArgs args)
            {
                RaceDirector.ToggleHeadBoard();

                // Click confirmation so the press doesn't feel swallowed.
                try
                {
                    var body = GM.CurrentPlayerBody;
                    if (body != null)
                    {
                        // Any exception from the sound call is swallowed; the toggle above has
                        // already run, so a failed sound never undoes the click.
                        SM.PlayGlobalUISound(SM.GlobalUISound.Boop, body.transform.position);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Picks a non-ASCII-capable OS font for board text the LED face (ASCII only) can't show.
    /// Cached after the first lookup; falls back to the font the caller passed in.
    /// </summary>
    public static class BoardFonts
    {
        private static Font _cjk;
        private static bool _tried;

        public static bool NeedsCjk(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (var i = 0; i < text.Length; i++)
            {
                // '~' is 0x7E, the last printable ASCII character; DEL and every code point above
                // it, such as an accented letter or a CJK character, switch to the OS font.
                if (text[i] > '~') return true; // non-ASCII => can't use the LED bitmap font
            }

            return false;
        }

        /// <summary>A CJK-capable OS font (cached), or null if none of the candidates exist.</summary>
        public static Font Cjk()
        {
            // The lookup runs once even when it fails, so a missing font is not retried on every
            // board refresh; changing CJKFontName needs a restart.
            if (_tried) return _cjk;
            _tried = true;

            // CfgCjkFont is null if this is called before Awake binds it, so the default name is
            // used then.
            var configured = MugelloRacePlugin.CfgCjkFont != null ? MugelloRacePlugin.CfgCjkFont.Value : "Microsoft YaHei UI";
            var candidates = new string[] { configured, "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Segoe UI" };
            try
            {
                // Unity takes the first candidate that exists on the system; 72 is the dynamic
                // font's base size.
                _cjk = Font.CreateDynamicFontFromOSFont(candidates, 72);
                if (MugelloRacePlugin.Log != null)
                {
                    MugelloRacePlugin.Log.LogInfo("CJK fallback font: " + (_cjk != null ? _cjk.name : "none found"));
                }
            }
            catch (System.Exception e)
            {
                if (MugelloRacePlugin.Log != null) MugelloRacePlugin.Log.LogWarning("CJK font failed: " + e.Message);
            }

            return _cjk;
        }

        /// <summary>Font to use for `text`: the CJK fallback if it has non-ASCII and is enabled, else `asciiFont`.</summary>
        public static Font For(string text, Font asciiFont)
        {
            // A null entry counts as enabled, so text shown before config binding still gets the
            // fallback.
            if ((MugelloRacePlugin.CfgCjkFallback == null || MugelloRacePlugin.CfgCjkFallback.Value) && NeedsCjk(text))
            {
                var f = Cjk();
                // With no font found, the ASCII font is returned and non-ASCII glyphs will not
                // render in it.
                if (f != null) return f;
            }

            return asciiFont;
        }
    }
}
