/*
 * Enlarges the reload trigger zones of guns in H3VR. Harmony postfixes on the Awake of firearms,
 * attachments and attachable firearms pass each new object to WellScaler.ProcessRoot, and Update
 * keeps wells that already exist current. Settings come from the BepInEx config, copied into the
 * static Cfg snapshot, and from a per-weapon JSON file held in WeaponOverrides. Setting changes,
 * file edits found by a once-a-second check, scene loads and level-load starts set _applyPending,
 * which makes the next Update call WellScaler.ApplyToAllWells; a sweep every RescanInterval
 * seconds covers everything else. Awake fills Cfg and the overrides before it applies any patch.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using FistVR;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Dravirix
{
    /// <summary>
    /// This version string and the one returned by Version are separate literals, so they have to
    /// be kept equal by hand.
    /// </summary>
    [BepInPlugin(Id, "ReloadTriggerWellEnlarger", "1.1.0")]
    [BepInProcess("h3vr.exe")]
    public class ReloadTriggerWellEnlarger : BaseUnityPlugin
    {
        /// <summary>
        /// Id is also the Harmony id that every patch group is registered under, and the base of
        /// the override file name, Dravirix.ReloadTriggerWellEnlarger.json in the BepInEx config
        /// folder.
        /// </summary>
        public const string Id = "Dravirix.ReloadTriggerWellEnlarger";
        public static string Name => "ReloadTriggerWellEnlarger";
        public static string Version { get { return "1.1.0"; } }

        /// <summary>
        /// Set in Awake; BeginPatch rereads the files only once this is set.
        /// </summary>
        public static ReloadTriggerWellEnlarger Instance { get; private set; }
        /// <summary>
        /// Static so that the static log helpers and the patch classes can log. It stays null until
        /// Awake runs, which is why every Log helper checks it first.
        /// </summary>
        internal static ManualLogSource Logger { get; private set; }

        /// <summary>
        /// Bound in BindConfig. Within this class their values are read only by
        /// ReloadConfigSnapshot, which copies them into Cfg; the rest of the class reads Cfg.
        /// </summary>
        public ConfigEntry<bool> configEnabled;
        public ConfigEntry<float> configScaleXMultiplyAmount;
        public ConfigEntry<float> configScaleYMultiplyAmount;
        public ConfigEntry<float> configScaleZMultiplyAmount;
        public ConfigEntry<float> configRescanIntervalSeconds;
        public ConfigEntry<bool> configShowTriggerColliders;
        public ConfigEntry<bool> configShowUnmanagedWells;
        public ConfigEntry<float> configTriggerAlpha;
        public ConfigEntry<bool> configVerboseLogging;

        /// <summary>
        /// These are the defaults at bind time and also the fallbacks Safe returns, so a scale set
        /// to 0, NaN or infinity falls back to its default; for example, ScaleY 0 becomes 2.
        /// </summary>
        private const float DefaultScaleXMultiplyAmount = 1.1f;
        private const float DefaultScaleYMultiplyAmount = 2f;
        private const float DefaultScaleZMultiplyAmount = 1.1f;
        private const float DefaultTriggerAlpha = 0.35f;
        private const float DefaultRescanIntervalSeconds = 3f;

        /// <summary>
        /// ReloadConfigSnapshot builds a new snapshot in a local and assigns it only after every
        /// field has been read. An exception partway through therefore leaves the previous values
        /// in place.
        /// </summary>
        internal static ConfigSnapshot Cfg;
        internal struct ConfigSnapshot
        {
            public bool Enabled;
            public float ScaleX;
            public float ScaleY;
            public float ScaleZ;
            public float RescanInterval;
            public bool ShowTriggerColliders;
            public bool ShowUnmanagedWells;
            public float DebugAlpha;
            public bool Verbose;
        }

        // Set every time the live settings change, so the scene is only rewritten when there is
        // something to rewrite. The periodic sweep below covers everything else.
        private static bool _applyPending;
        /// <summary>
        /// The path of the BepInEx cfg file. If it is null or empty, CheckFilesChanged checks
        /// neither file.
        /// </summary>
        private static string _configFilePath;
        /// <summary>
        /// Last write time of the cfg file in ticks, or -1 when it is missing or cannot be read;
        /// CheckFilesChanged compares against it.
        /// </summary>
        private static long _configFileStamp = -1L;
        private static string _jsonConfigPath;
        /// <summary>
        /// Both timers use Time.unscaledTime seconds, so changing the game's time scale does not
        /// stretch or stop the file checks and sweeps.
        /// </summary>
        private float _lastFileCheck;
        private float _lastSweep;
        /// <summary>
        /// One counter shared by Update and OnSceneLoaded. Once three failures have been logged,
        /// later exceptions are swallowed without logging, so a failure that repeats every frame
        /// cannot flood the log.
        /// </summary>
        private int _updateErrors;

        public void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // The whole mod reads the built in defaults until this has run, so it is first.
            Cfg = DefaultSnapshot();
            // If binding throws, Cfg keeps the defaults. Entries bound before the failure stay
            // set, and ReloadConfigSnapshot copes with configEnabled being null.
            try
            {
                BindConfig();
                ReloadConfigSnapshot();
            }
            catch (Exception e)
            {
                LogError("Config could not be set up, the mod uses its built in defaults: " + e);
            }

            // Reading the path defensively means a failure here only turns off change detection
            // instead of stopping Awake.
            try { _configFilePath = Config.ConfigFilePath; } catch (Exception) { _configFilePath = null; }
            RememberConfigFileStamp();
            try { _jsonConfigPath = GetJsonConfigPath(); } catch (Exception) { _jsonConfigPath = null; }
            // Instance is this object by now. The JSON path was set just above, and LoadJsonConfig
            // tries again itself if that failed.
            Instance.LoadJsonConfig();

            // Each group is patched through PatchGroup with a note on what stops working, and that
            // note is logged if the group fails.
            PatchGroup(typeof(ReloadTriggerWellEnlargerPatch), "no gun will have its reload zone enlarged");
            PatchGroup(typeof(ReloadWellAttachmentPatch), "a magazine well that lives inside an attachment will be left at its original size");
            PatchGroup(typeof(ReloadWellAttachablePatch), "an underbarrel gun's magazine well will be left at its original size");

            try
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
            catch (Exception e)
            {
                LogWarning("Could not listen for scene loads: " + e.Message);
            }

            Logger.LogMessage("Fuck this world! Sent from " + Id + " " + Version);
        }

        private void BindConfig()
        {
            // Config.Bind returns the value already stored in the cfg file when there is one, and
            // the given default otherwise.
            configEnabled = Config.Bind("General", "Enabled", true,
                "Master switch. Off: every reload well this mod took over is put back to the size the game shipped, and no well is touched. Takes effect immediately, no scene reload or restart.");
            configScaleXMultiplyAmount = Config.Bind("General", "ScaleXMultiplyAmount", DefaultScaleXMultiplyAmount,
                "Multiply the reload trigger zone on X-axis (width/radius). 1 being weapons' defaults.");
            configScaleYMultiplyAmount = Config.Bind("General", "ScaleYMultiplyAmount", DefaultScaleYMultiplyAmount,
                "Multiply the reload trigger zone on Y-axis (height, most effective). 1 being weapons' defaults.");
            configScaleZMultiplyAmount = Config.Bind("General", "ScaleZMultiplyAmount", DefaultScaleZMultiplyAmount,
                "Multiply the reload trigger zone on Z-axis (length along the muzzle). 1 being weapons' defaults.");
            configRescanIntervalSeconds = Config.Bind("General", "RescanIntervalSeconds", DefaultRescanIntervalSeconds,
                "How often (in seconds) the scene is swept for reload wells, so a well the game only switches on later (a modular part, an attachment, anything spawned after its gun) is picked up on its own. 0 turns the rescan off; values under 0.5 are treated as 0.5. A sweep only rewrites values that are already worked out, so the cost is a lookup per well, not a frame time.");
            configShowTriggerColliders = Config.Bind("Debug", "ShowTriggerColliders", false,
                "Draw the reload trigger zone of every well as a semi transparent shape, so you can see where it sits and how big it really is while tuning the values above. The shapes live in the scene rather than inside the gun, so they are still drawn on a gun whose well the game currently has switched off (a handgun with its mag release held, an open bolt gun with its bolt forward).");
            configShowUnmanagedWells = Config.Bind("Debug", "ShowUnmanagedWells", false,
                "Extend ShowTriggerColliders to the wells this mod is NOT touching - the ones left alone by the master switch, or by a gun's JSON entry - so a well that is left alone can be compared with one the mod drives.");
            configTriggerAlpha = Config.Bind("Debug", "TriggerAlpha", DefaultTriggerAlpha,
                "How see-through the debug shapes are (0.05-1).");
            configVerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log what the mod does to every gun: every weapon key it sees (the line reads 'weapon key seen: <ItemID>', which is exactly what a JSON entry has to be keyed by), every well it resizes with the old and the new collider values, and every gun that has no reload well at all. Turn this on first whenever the mod looks like it is doing nothing, then turn it back off.");

            // Every entry, whatever its type, goes to the same handler, so any single change
            // rebuilds the whole snapshot.
            AddSettingChangedListener(configEnabled);
            AddSettingChangedListener(configScaleXMultiplyAmount);
            AddSettingChangedListener(configScaleYMultiplyAmount);
            AddSettingChangedListener(configScaleZMultiplyAmount);
            AddSettingChangedListener(configRescanIntervalSeconds);
            AddSettingChangedListener(configShowTriggerColliders);
            AddSettingChangedListener(configShowUnmanagedWells);
            AddSettingChangedListener(configTriggerAlpha);
            AddSettingChangedListener(configVerboseLogging);
        }

        private void AddSettingChangedListener<T>(ConfigEntry<T> entry)
        {
            // The sender and event arguments are ignored; only the fact that something changed
            // matters.
            entry.SettingChanged += delegate(object a, EventArgs b) { OnConfigChanged(); };
        }

        private void OnConfigChanged()
        {
            ReloadConfigSnapshot();
            // This only raises the flag; the rewrite waits for the next Update. Several settings
            // changed in the same frame therefore cause a single ApplyToAllWells.
            _applyPending = true;
        }

        private void ReloadConfigSnapshot()
        {
            try
            {
                var snapshot = DefaultSnapshot();
                // A null configEnabled means binding never got that far, so the defaults are kept.
                // If a later entry is null instead, reading its Value throws and the catch keeps
                // the old Cfg.
                if (configEnabled != null)
                {
                    snapshot.Enabled = configEnabled.Value;
                    snapshot.ScaleX = Safe(configScaleXMultiplyAmount.Value, DefaultScaleXMultiplyAmount);
                    snapshot.ScaleY = Safe(configScaleYMultiplyAmount.Value, DefaultScaleYMultiplyAmount);
                    snapshot.ScaleZ = Safe(configScaleZMultiplyAmount.Value, DefaultScaleZMultiplyAmount);
                    // A value of 0 or less turns the sweep off, and positive values are raised to
                    // at least 0.5; for example, -1 gives 0, 0.2 gives 0.5 and 3 stays 3.
                    snapshot.RescanInterval = configRescanIntervalSeconds.Value <= 0f ? 0f : Mathf.Max(configRescanIntervalSeconds.Value, 0.5f);
                    snapshot.ShowTriggerColliders = configShowTriggerColliders.Value;
                    snapshot.ShowUnmanagedWells = configShowUnmanagedWells.Value;
                    // The value goes through Safe first and is then clamped; for example, 0 gives
                    // 0.35, 2 gives 1 and 0.01 gives 0.05.
                    snapshot.DebugAlpha = Mathf.Clamp(Safe(configTriggerAlpha.Value, DefaultTriggerAlpha), 0.05f, 1f);
                    snapshot.Verbose = configVerboseLogging.Value;
                }
                Cfg = snapshot;
            }
            catch (Exception e)
            {
                // Cfg is not assigned on this path, so the last good snapshot stays in use.
                LogWarning("Could not read the config, keeping the last good values: " + e.Message);
            }
        }

        private static ConfigSnapshot DefaultSnapshot()
        {
            return new ConfigSnapshot
            {
                Enabled = true,
                ScaleX = DefaultScaleXMultiplyAmount,
                ScaleY = DefaultScaleYMultiplyAmount,
                ScaleZ = DefaultScaleZMultiplyAmount,
                RescanInterval = DefaultRescanIntervalSeconds,
                ShowTriggerColliders = false,
                ShowUnmanagedWells = false,
                DebugAlpha = DefaultTriggerAlpha,
                Verbose = false
            };
        }

        /// <summary>
        /// Only NaN, infinity and exactly zero are replaced; negative and very small values pass
        /// through unchanged.
        /// </summary>
        internal static float Safe(float value, float fallback)
        {
            return (float.IsNaN(value) || float.IsInfinity(value) || value == 0f) ? fallback : value;
        }

        /// <summary>
        /// Runs on a detected cfg edit, on every scene load and when a level load begins.
        /// Config.Reload comes first so that the snapshot reads the new values. The stamp is taken
        /// afterwards so that the next file check does not see the same edit again.
        /// </summary>
        internal void ReloadFromDisk()
        {
            try
            {
                if (Config != null) Config.Reload();
            }
            catch (Exception e)
            {
                LogWarning("Config reload failed: " + e.Message);
            }

            ReloadConfigSnapshot();
            RememberConfigFileStamp();
            LoadJsonConfig();
            _applyPending = true;
        }

        private void RememberConfigFileStamp()
        {
            if (string.IsNullOrEmpty(_configFilePath)) return;
            try
            {
                // A missing file gives -1, the same value an exception gives.
                _configFileStamp = File.Exists(_configFilePath) ? File.GetLastWriteTimeUtc(_configFilePath).Ticks : -1L;
            }
            catch (Exception)
            {
                _configFileStamp = -1L;
            }
        }

        private void CheckFilesChanged()
        {
            if (string.IsNullOrEmpty(_configFilePath)) return;

            // _jsonConfigStamp is taken at the end of each LoadJsonConfig. Deleting the file gives
            // -1 here, which causes a reload, and that reload writes the default file again.
            if (GetStamp(_jsonConfigPath) != _jsonConfigStamp)
            {
                LogInfo("The weapon override file changed on disk, reloading it.");
                LoadJsonConfig();
                _applyPending = true;
            }

            try
            {
                if (!File.Exists(_configFilePath)) return;
                // Equal ticks mean no edit since the last read. IO errors are swallowed, so the
                // check simply tries again a second later.
                if (File.GetLastWriteTimeUtc(_configFilePath).Ticks == _configFileStamp) return;
                LogInfo("The config file changed on disk, reloading it.");
                ReloadFromDisk();
            }
            catch (Exception)
            {
            }
        }

        // ---------------------------------------------------------------
        //  whatever per weapon numbers a JSON file provides
        // ---------------------------------------------------------------

        public static Dictionary<string, WeaponSettings> WeaponOverrides = new Dictionary<string, WeaponSettings>(StringComparer.OrdinalIgnoreCase);
        private static long _jsonConfigStamp = -1L;

        public class WeaponSettings
        {
            public float? ScaleXMultiplyAmount { get; set; }
            public float? ScaleYMultiplyAmount { get; set; }
            public float? ScaleZMultiplyAmount { get; set; }
            public bool? Enabled { get; set; }
        }

        public class WeaponOverrideFile
        {
            public Dictionary<string, WeaponSettings> WeaponOverrides { get; set; }
        }

        public void LoadJsonConfig()
        {
            // Clearing first drops entries that were removed from the file, and makes sure a
            // failed load leaves no overrides at all.
            WeaponOverrides.Clear();
            try
            {
                // If Awake could not work out the path, it is tried again here on each load.
                if (string.IsNullOrEmpty(_jsonConfigPath)) _jsonConfigPath = GetJsonConfigPath();
                if (string.IsNullOrEmpty(_jsonConfigPath))
                {
                    LogError("Failed to get config directory path.");
                    return;
                }

                if (!File.Exists(_jsonConfigPath))
                {
                    LogWarning("Config file not found. Creating default config...");
                    // If creating the file fails, the read below throws and the catch logs the
                    // error, leaving no overrides.
                    CreateDefaultJsonConfig(_jsonConfigPath);
                }

                var jsonConfig = JsonConvert.DeserializeObject<WeaponOverrideFile>(File.ReadAllText(_jsonConfigPath));

                if (jsonConfig != null && jsonConfig.WeaponOverrides != null)
                {
                    foreach (var weapon in jsonConfig.WeaponOverrides)
                    {
                        // Empty keys and null values are skipped. Keys are matched against an
                        // ItemID without regard to case, so when two keys differ only in case, the
                        // one copied last wins.
                        if (!string.IsNullOrEmpty(weapon.Key) && weapon.Value != null)
                        {
                            WeaponOverrides[weapon.Key] = weapon.Value;
                        }
                    }
                    LogInfo("Successfully loaded " + WeaponOverrides.Count + " weapon overrides.");
                }
                else
                {
                    LogWarning("No weapon overrides found in config file.");
                }
            }
            catch (Exception e)
            {
                LogError("Error loading config: " + e.Message);
                WeaponOverrides.Clear();
            }

            // The stamp is taken even after a failed parse, so a broken file is read again only
            // after its next edit, not every second.
            _jsonConfigStamp = GetStamp(_jsonConfigPath);
        }

        private static string GetJsonConfigPath()
        {
            string configDirectory = Path.GetDirectoryName(Paths.BepInExConfigPath);
            // The config folder is the one holding BepInEx's own cfg file; the result is null when
            // that folder cannot be determined.
            return string.IsNullOrEmpty(configDirectory) ? null : Path.Combine(configDirectory, Id + ".json");
        }

        private static long GetStamp(string path)
        {
            if (string.IsNullOrEmpty(path)) return -1L;
            // A missing path, a missing file and an unreadable file all give -1, so a file that
            // stays absent compares equal and causes no reload.
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : -1L; }
            catch (Exception) { return -1L; }
        }

        public void CreateDefaultJsonConfig(string path)
        {
            try
            {
                // Written only when no file exists. The entries show the format, and like any
                // other entry they take effect only for a gun whose ItemID matches the key.
                var defaultConfig = new WeaponOverrideFile
                {
                    WeaponOverrides = new Dictionary<string, WeaponSettings>
                    {
                        {
                            "InsertFirearmObjectIDHere",
                            new WeaponSettings
                            {
                                ScaleXMultiplyAmount = 1.1f,
                                ScaleYMultiplyAmount = 0.9f,
                                ScaleZMultiplyAmount = 10f
                            }
                        },
                        {
                            "ForExampleM1911Classic",
                            new WeaponSettings
                            {
                                ScaleXMultiplyAmount = 1.0f,
                                ScaleYMultiplyAmount = 1.0f,
                                ScaleZMultiplyAmount = 1.0f
                            }
                        }
                    }
                };

                string json = JsonConvert.SerializeObject(defaultConfig, Formatting.Indented);
                File.WriteAllText(path, json);
                LogInfo("Created default config at: " + path);
            }
            catch (Exception e)
            {
                LogError("Error creating default config: " + e.Message + "\n" + e.StackTrace);
            }
        }

        // ---------------------------------------------------------------
        //  the maintenance loop and the scene hooks
        // ---------------------------------------------------------------

        public void Update()
        {
            try
            {
                // Unscaled time, so a paused or slowed game still picks up edits and sweeps on
                // schedule.
                float now = Time.unscaledTime;

                // A file check every second is invisible, but it is what turns an edit made while the game is
                // running into an edit the game acts on - you should not have to restart to tune three numbers
                // and watch the effect in a firing range.
                if (now - _lastFileCheck >= 1f)
                {
                    // Checked at most once per second, and a detected change only sets
                    // _applyPending; the rewrite happens on the next frame.
                    _lastFileCheck = now;
                    CheckFilesChanged();
                }

                if (_applyPending)
                {
                    // The flag is cleared before the sweep, so a change raised during the sweep is
                    // handled on the next frame instead of being lost.
                    _applyPending = false;
                    // Resetting the sweep timer means the periodic rescan does not follow right
                    // after a full apply. The return skips the rescan for this frame.
                    _lastSweep = now;
                    WellScaler.ApplyToAllWells();
                    return;
                }

                // A well switched on after its gun (a modular part, an attachment, anything spawned later)
                // fires no scene event through this mod, so its value is worked out and written when the
                // scene is swept.
                if (Cfg.RescanInterval > 0f && now - _lastSweep >= Cfg.RescanInterval)
                {
                    _lastSweep = now;
                    WellScaler.ApplyToAllWells();
                }
            }
            catch (Exception e)
            {
                // Uses the same counter as OnSceneLoaded, so the two together log at most three
                // failures.
                if (_updateErrors < 3)
                {
                    _updateErrors++;
                    LogError("Update failed: " + e);
                }
            }
        }

        /// <summary>
        /// Called for every loaded scene, including additive loads, and each call rereads both
        /// files and queues a full apply.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // A whole level comes with whatever guns it comes with, so the files are read again rather than
                // arguing over whether the scene changed enough to bother.
                ReloadFromDisk();
            }
            catch (Exception e)
            {
                if (_updateErrors < 3)
                {
                    _updateErrors++;
                    LogError("Handling a scene load failed: " + e);
                }
            }
        }

        // ---------------------------------------------------------------
        //  patches
        // ---------------------------------------------------------------

        public static void CopyAndAdjustTrigger(FVRFireArm firearm, string weaponID)
        {
            // The weaponID parameter is not read here; the whole gun object is passed on, along
            // with a label naming what triggered the call.
            if (firearm == null)
            {
                LogError("CopyAndAdjustTrigger: FVRFireArm instance is null");
                return;
            }
            WellScaler.ProcessRoot(firearm.gameObject, "firearm Awake");
        }

        internal static void LogInfo(string message)
        {
            // Written at message level through LogMessage, so these lines appear in the log
            // regardless of VerboseLogging.
            if (Logger != null) Logger.LogMessage(message);
        }

        private static void LogWarning(string message)
        {
            if (Logger != null) Logger.LogWarning(message);
        }

        private static void LogError(string message)
        {
            if (Logger != null) Logger.LogError(message);
        }

        // Each group is applied on its own, so one of them failing does not throw away the others.
        private void PatchGroup(Type patchClass, string whatBreaksWithoutIt)
        {
            try
            {
                // Harmony applies the attributed methods in patchClass under the mod's Id. A
                // failure in one group is logged and the other groups are still tried.
                Harmony.CreateAndPatchAll(patchClass, Id);
                Logger.LogMessage("Patch group applied: " + patchClass.Name);
            }
            catch (Exception e)
            {
                LogError("Patch group " + patchClass.Name + " failed, " + whatBreaksWithoutIt + ": " + e);
            }
        }
    }

    // Every gun gets its reload wells sized when it wakes up, together with the wells its children hold.
    public class ReloadTriggerWellEnlargerPatch
    {
        /// <summary>
        /// A postfix runs after the game's own Awake, so the gun has done its own setup before its
        /// wells are processed.
        /// </summary>
        [HarmonyPatch(typeof(FVRFireArm), "Awake")]
        [HarmonyPostfix]
        public static void AwakePatch(FVRFireArm __instance)
        {
            try
            {
                // Stays empty when the wrapper or its ItemID is missing. Each of those cases is
                // logged once for every gun that wakes, whatever VerboseLogging is set to.
                string weaponID = "";
                if (__instance.ObjectWrapper == null)
                {
                    ReloadTriggerWellEnlarger.LogInfo("ObjectWrapper is null for " + __instance.name + ", how is that possible? Using global scaling.");
                }
                else if (string.IsNullOrEmpty(__instance.ObjectWrapper.ItemID))
                {
                    ReloadTriggerWellEnlarger.LogInfo("ItemID is null or empty for " + __instance.name + ", how is that possible? Using global scaling.");
                }
                else
                {
                    weaponID = __instance.ObjectWrapper.ItemID;
                }

                ReloadTriggerWellEnlarger.CopyAndAdjustTrigger(__instance, weaponID);
            }
            catch (Exception e)
            {
                // Catching here keeps an exception from escaping the patched Awake.
                WellScaler.ReportProblem("Enlarging the reload wells of a gun failed", e);
            }
        }

        /// <summary>
        /// A prefix that returns true, so the game's own Begin still runs after the files are
        /// reread.
        /// </summary>
        [HarmonyPatch(typeof(SteamVR_LoadLevel), "Begin")]
        [HarmonyPrefix]
        public static bool BeginPatch()
        {
            // The settings files are read again whenever a level starts loading.
            if (ReloadTriggerWellEnlarger.Instance != null)
            {
                ReloadTriggerWellEnlarger.Instance.ReloadFromDisk();
            }
            return true;
        }
    }

    public class ReloadWellAttachmentPatch
    {
        // An underbarrel grenade launcher and the like hold their wells on their own attachment object,
        // which fires no gun Awake of its own.
        [HarmonyPatch(typeof(FVRFireArmAttachment), "Awake")]
        [HarmonyPostfix]
        public static void AwakePatch(FVRFireArmAttachment __instance)
        {
            try
            {
                // An attachment's wells are processed from the attachment object itself, which may
                // later sit under any gun.
                WellScaler.ProcessRoot(__instance.gameObject, "attachment Awake");
            }
            catch (Exception e)
            {
                WellScaler.ReportProblem("Enlarging the reload wells of an attachment failed", e);
            }
        }
    }

    public class ReloadWellAttachablePatch
    {
        // A gun fixed under another gun, whose wells live on the attachable object.
        [HarmonyPatch(typeof(AttachableFirearm), "Awake")]
        [HarmonyPostfix]
        public static void AwakePatch(AttachableFirearm __instance)
        {
            try
            {
                // The attachable firearm's object is processed as its own root, with a separate
                // label for logging.
                WellScaler.ProcessRoot(__instance.gameObject, "attachable Awake");
            }
            catch (Exception e)
            {
                WellScaler.ReportProblem("Enlarging the reload wells of an attached gun failed", e);
            }
        }
    }
}
