/*
 * A BepInEx plugin that binds its settings and folds them into a clamped snapshot the Harmony
 * patches read. It keeps that snapshot in step with the .cfg file and with a companion JSON file
 * of per-weapon entries, and asks for a pass over the chambers whenever anything changes. Changes
 * arrive three ways: a bound entry's SettingChanged event, a once-per-second check of both files'
 * last write times in Update, and each scene load; all of them end by setting a pending flag.
 * Update clears that flag and calls ChamberTrigger.ApplyToAllChambers, so however many changes
 * pile up, the pass runs at most once per frame. Awake sets things up in a fixed order: logger,
 * default snapshot, bindings, file paths and stamps, then the patch groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Valve.Newtonsoft.Json;
using Valve.Newtonsoft.Json.Converters;

namespace Dravirix
{
    // ============================================================================
    // Plugin
    // ============================================================================

    [BepInPlugin(Id, "AddChamberTriggerToEveryGun", "1.0.1")]
    [BepInProcess("h3vr.exe")]
    public class AddChamberTriggerToEveryGun : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the BepInEx plugin GUID and the Harmony id every patch group is
        /// applied under. BepInEx names the config file after the GUID and the JSON path is derived
        /// from that file, so changing it moves both files to new names and leaves the old settings
        /// unread.
        /// </summary>
        public const string Id = "Dravirix.AddChamberTriggerToEveryGun";

        /// <summary>
        /// Name and Version repeat the literals in the BepInPlugin attribute, so a rename or a
        /// version change has to be made in both places.
        /// </summary>
        public static string Name
        {
            get { return "AddChamberTriggerToEveryGun"; }
        }

        public static string Version
        {
            get { return "1.0.1"; }
        }

        /// <summary>
        /// Set in Awake; the static reload helpers reach the instance's Config through it, and
        /// ReloadFromDisk skips the file reload while it is still null.
        /// </summary>
        public static AddChamberTriggerToEveryGun Instance { get; private set; }
        /// <summary>
        /// Hides the inherited instance Logger with a static copy so static helpers and
        /// WeaponOverrides can log; it stays null until Awake, which is why LogInfo checks it
        /// first.
        /// </summary>
        internal static ManualLogSource Logger { get; private set; }

        // -----------------------------------------------------------------------
        // Config
        // -----------------------------------------------------------------------

        // Defaults, kept here rather than only in the Bind calls so the reset paths can restate them.
        private const float DefaultCenterX = 0f;
        private const float DefaultCenterY = 0f;
        /// <summary>
        /// Each default is also the fallback Sanitize returns for a NaN or infinite bound value,
        /// DefaultSnapshot restates them, and CreateExample writes the same numbers as literals, so
        /// all of these have to be changed together.
        /// </summary>
        private const float DefaultCenterZ = -0.03f;
        private const float DefaultRadius = 0.011f;
        private const float DefaultHeight = 0.13f;
        private const float DefaultAlpha = 0.35f;

        /// <summary>
        /// The bound entries are what the .cfg file holds; patches read Cfg instead, which carries
        /// the same values after sanitising and clamping, and every entry gets a SettingChanged
        /// listener in BindConfig.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> CenterX;
        public static ConfigEntry<float> CenterY;
        public static ConfigEntry<float> CenterZ;
        public static ConfigEntry<float> TriggerRadius;
        public static ConfigEntry<float> TriggerHeight;
        public static ConfigEntry<TriggerAxis> Direction;
        public static ConfigEntry<bool> IncludeVanillaColliders;
        public static ConfigEntry<bool> ClosedBoltAccessibility;
        public static ConfigEntry<bool> HeldRoundPassThrough;
        public static ConfigEntry<float> HeldRoundPassRange;
        public static ConfigEntry<bool> OpenBoltAccessWithoutLock;
        public static ConfigEntry<bool> HandFeedAnyRound;
        public static ConfigEntry<bool> FixChamberRoundType;
        public static ConfigEntry<bool> DebugShowTriggers;
        public static ConfigEntry<bool> DebugShowVanillaTriggers;
        public static ConfigEntry<float> DebugAlpha;
        public static ConfigEntry<bool> VerboseLogging;

        // -----------------------------------------------------------------------
        // Runtime state
        // -----------------------------------------------------------------------

        // Plain settings the patches read. Swapped in one assignment and never touched afterwards,
        // so a reader always sees a complete snapshot.
        internal static ConfigSnapshot Cfg;

        // Set while the closed bolt option is in effect, so the gun state it left behind is put back
        // once when it turns off, then left alone.
        private static bool _closedBoltWasDriven;

        // Same job for the open bolt catch requirement flag.
        private static bool _openBoltWasDriven;

        // Same job for the held round gate the hand feeding option opens up.
        private static bool _handFeedWasDriven;

        // Set by handlers, consumed by Update on the main thread.
        private static bool _applyPending;

        // File watching.
        private static string _configFilePath;
        /// <summary>
        /// -1 stands for no file or an unreadable timestamp; no real tick count equals it, so once
        /// the file exists the next check reloads it.
        /// </summary>
        private static long _configFileStamp = -1;
        /// <summary>
        /// Unscaled time of the last file check; because it starts at 0, the first check happens
        /// once a second of real time has passed.
        /// </summary>
        private static float _lastConfigCheck;

        /// <summary>
        /// Shared by Update and OnSceneLoaded and never decremented, so at most three failures in
        /// total are logged for the plugin's life and later ones are swallowed silently.
        /// </summary>
        private int _updateErrors;

        // ------------------------------------------------------------------------
        // Snapshot
        // ------------------------------------------------------------------------

        internal struct ConfigSnapshot
        {
            /// <summary>
            /// Fields mirror the bound entries one to one, except Center, which gathers CenterX,
            /// CenterY and CenterZ into one vector; a new setting needs a field here, a default in
            /// DefaultSnapshot and a line in ReloadConfigSnapshot.
            /// </summary>
            public bool Enabled;
            public Vector3 Center;
            public float Radius;
            public float Height;
            public TriggerAxis Axis;
            public bool IncludeVanillaColliders;
            public bool ClosedBoltAccessibility;
            public bool HeldRoundPassThrough;
            public float HeldRoundPassRange;
            public bool OpenBoltAccessWithoutLock;
            public bool HandFeedAnyRound;
            public bool FixChamberRoundType;
            public bool ShowTriggerColliders;
            public bool ShowVanillaTriggers;
            public float DebugAlpha;
            public bool Verbose;
        }

        // -----------------------------------------------------------------------
        // Config
        // -----------------------------------------------------------------------

        private void BindConfig()
        {
            // Section and key names are what the .cfg file stores values under, so renaming either
            // binds a fresh entry at its default and leaves the old value unread; the description
            // strings are written into the file beside each value.
            ModEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Master switch. Off: no chamber gets a loading trigger, a gun that was taken over gets its own " +
                "trigger back exactly as it was, and every trigger this mod added is switched off. Takes " +
                "effect immediately, no scene reload or restart.");

            CenterX = Config.Bind(
                "Chamber Trigger", "CenterX", DefaultCenterX,
                "Where the trigger sits on the chamber's local X axis, in meters (left/right).");

            CenterY = Config.Bind(
                "Chamber Trigger", "CenterY", DefaultCenterY,
                "Where the trigger sits on the chamber's local Y axis, in meters (up/down).");

            CenterZ = Config.Bind(
                "Chamber Trigger", "CenterZ", DefaultCenterZ,
                "Where the trigger sits on the chamber's local Z axis, in meters. Negative moves it back " +
                "toward the shooter; the chamber's forward axis points down the barrel on most guns.");

            TriggerRadius = Config.Bind(
                "Chamber Trigger", "Radius", DefaultRadius,
                "Radius of the capsule a round has to touch to be taken in, in meters (0.001-0.2).");

            TriggerHeight = Config.Bind(
                "Chamber Trigger", "Height", DefaultHeight,
                "Length of that capsule, in meters (0.001-1). The longer it is, the less precisely the " +
                "round has to be lined up with the chamber.");

            Direction = Config.Bind(
                "Chamber Trigger", "Direction", TriggerAxis.Auto,
                "Which way the trigger runs along the chamber. Auto = Z for a trigger this mod adds (the " +
                "case's long axis), and the axis the gun's own trigger already had when taking one over. " +
                "X, Y or Z forces that axis on both.");

            IncludeVanillaColliders = Config.Bind(
                "Chamber Trigger", "IncludeVanillaColliders", false,
                "Off: only chambers with no trigger of their own get one, and the guns the game tuned " +
                "itself stay exactly as they are. On: a chamber that already has a trigger is taken over as " +
                "well - its collider is moved and resized by the settings above, it is tagged and made " +
                "manually chamberable, and it is put back the way the game had it the moment this is " +
                "switched off. The values above are tuned for guns that have no trigger at all, so a gun " +
                "that already works can get worse; turn this on to fix specific guns, not as a blanket " +
                "setting (a weapon entry in the JSON file takes over its gun whichever way this is set).");

            ClosedBoltAccessibility = Config.Bind(
                "Chamber Trigger", "ClosedBoltAccessibility", true,
                "On: guns whose action never tells the game whether the chamber is reachable (every AK, AR, " +
                "FAL and friends - FistVR.ClosedBolt) get the same rule a pistol already uses, the chamber " +
                "is out of reach while the bolt is all the way forward and reachable as soon as it comes " +
                "back. Without this a loose round that touches the trigger is refused by the game and " +
                "nothing happens on those guns. Off: the trigger is still added and drawn, but the gun " +
                "behaves exactly as it does in vanilla, where those guns cannot be hand loaded at all.");

            HeldRoundPassThrough = Config.Bind(
                "Chamber Trigger", "HeldRoundPassThrough", true,
                "On: while you are holding a round, a gun this mod gave a trigger to stops blocking it as " +
                "soon as the round comes within HeldRoundPassRange of that trigger, so the round can be " +
                "pushed through the frame into the chamber instead of being stopped by it. Only that one " +
                "gun is affected, only while the round is held and close, and only its frame - every " +
                "trigger on it, the chamber first, keeps working exactly as it did. Off: rounds collide " +
                "with guns the way they always have.");

            HeldRoundPassRange = Config.Bind(
                "Chamber Trigger", "HeldRoundPassRange", 0.15f,
                "How close (in meters) a held round has to be to a trigger this mod added before the gun " +
                "stops blocking it (0.01-1). Smaller means the round has to be lined up with the chamber " +
                "more precisely first; larger means it starts going through the gun from further away.");

            OpenBoltAccessWithoutLock = Config.Bind(
                "Chamber Trigger", "OpenBoltAccessWithoutLock", true,
                "On: open bolt guns (Sten, MP40, Uzi and friends) open their chamber for a hand fed round " +
                "as soon as the bolt is not all the way forward - the rule the rest of the game uses - " +
                "instead of insisting the bolt be held on its catch. Off: the gun's own flag " +
                "(FistVR.OpenBoltReceiverBolt.IsBoltLockbackRequiredForChamberAccessibility) is left at " +
                "whatever its prefab says.");

            HandFeedAnyRound = Config.Bind(
                "Chamber Trigger", "HandFeedAnyRound", true,
                "On: rounds the game itself refuses to hand feed are opened up while you are holding one, " +
                "so the guns they belong to (MP7A1, P90 and Five-seveN, QBZ95 and a few oddities) can be " +
                "hand loaded like everything else. The gate is on the round, not the gun: a held round only " +
                "starts looking at chambers at all while its own " +
                "FistVR.FVRFireArmRound.isManuallyChamberable is true, and 28 of the game's round prefabs " +
                "ship with it false - every 4.6x30mm (MP7A1), 5.7x28mm (P90, Five-seveN), 5.8x42mm (QBZ95), " +
                "4.7x33mm, 8mm Bergmann, 5mm Bergmann, 8mm Roth-Steyr, .38 ACP, 9x23mm Steyr, .36 Moses, " +
                ".46 Ball, 2x50mm Caseless and aCpbp round. Without this those guns go on refusing a round " +
                "that is sitting right on their trigger, whatever the chamber is set to. Only the round the " +
                "mod is actually holding is touched, and every one of them is put back when this (or the " +
                "master switch) is switched off.");

            FixChamberRoundType = Config.Bind(
                "Chamber Trigger", "FixChamberRoundType", true,
                "On: a chamber whose round type disagrees with the ammo its own gun takes is set to the " +
                "gun's. The QBZ95 is the gun this was found on: its rifle and every magazine for it say " +
                "5.8x42mm, while the chamber in its prefab says 5.56x45mm, and a round only offers itself to " +
                "a chamber while the two agree - so a 5.8x42mm round was turned away before the trigger, the " +
                "tag or anything else could matter. The gun's own round type is the truth here (or the " +
                "magazine's, when one is in it), a chamber is only ever changed when it disagrees with it, " +
                "and it is only changed to a type the ammo system has; everything is put back when this (or " +
                "the master switch) is switched off.");

            DebugShowTriggers = Config.Bind(
                "Debug", "ShowTriggerColliders", false,
                "Draw the chamber trigger of every gun this mod handles as a semi transparent shape, so you " +
                "can see where it sits while you tune the values above.");

            DebugShowVanillaTriggers = Config.Bind(
                "Debug", "ShowVanillaTriggers", false,
                "Extend ShowTriggerColliders to the chambers this mod does not touch, drawn from the " +
                "collider the game already put there (its real shape, position and size). Useful for " +
                "seeing where an untouched gun's trigger is, and for comparing it with what the settings " +
                "above would do.");

            DebugAlpha = Config.Bind(
                "Debug", "TriggerAlpha", DefaultAlpha,
                "How see-through the debug shapes are (0.05-1).");

            VerboseLogging = Config.Bind(
                "Debug", "VerboseLogging", false,
                "Log every chamber that is taken over or let go, and every weapon key that is seen (the " +
                "line reads 'weapon key seen: <ItemID>', which is exactly what a JSON entry has to be " +
                "keyed by). Turn this on while setting up a JSON entry, then turn it back off.");

            // Every bound entry is listed here. An entry left out would still be read by
            // ReloadConfigSnapshot, but a change made to it at run time would not reach Cfg until
            // some other change or a file reload rebuilt the snapshot.
            AddSettingChangedListener(ModEnabled);
            AddSettingChangedListener(CenterX);
            AddSettingChangedListener(CenterY);
            AddSettingChangedListener(CenterZ);
            AddSettingChangedListener(TriggerRadius);
            AddSettingChangedListener(TriggerHeight);
            AddSettingChangedListener(Direction);
            AddSettingChangedListener(IncludeVanillaColliders);
            AddSettingChangedListener(ClosedBoltAccessibility);
            AddSettingChangedListener(HeldRoundPassThrough);
            AddSettingChangedListener(HeldRoundPassRange);
            AddSettingChangedListener(OpenBoltAccessWithoutLock);
            AddSettingChangedListener(HandFeedAnyRound);
            AddSettingChangedListener(FixChamberRoundType);
            AddSettingChangedListener(DebugShowTriggers);
            AddSettingChangedListener(DebugShowVanillaTriggers);
            AddSettingChangedListener(DebugAlpha);
            AddSettingChangedListener(VerboseLogging);
        }

        /// <summary>
        /// Generic so one helper serves the bool, float and enum entries alike; the handler ignores
        /// sender and event data because any change rebuilds the whole snapshot.
        /// </summary>
        private static void AddSettingChangedListener<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += delegate { OnConfigChanged(); };
        }

        private static void OnConfigChanged()
        {
            // The snapshot is rebuilt at once so patches see new values immediately, while the
            // chamber pass waits for the next Update through the pending flag.
            ReloadConfigSnapshot();
            _applyPending = true;
        }

        // Rebuilds Cfg from the bound entries, clamping anything that could stall the game.
        private static void ReloadConfigSnapshot()
        {
            try
            {
                // Starts from the defaults so the struct is complete before any field is
                // overwritten; if reading an entry throws, this copy is dropped and Cfg keeps its
                // previous value.
                ConfigSnapshot snapshot = DefaultSnapshot();
                snapshot.Enabled = ModEnabled.Value;
                // Center components only have NaN and infinity replaced, with no range clamp: a
                // NaN CenterZ becomes -0.03, while 5 stays 5.
                snapshot.Center = new Vector3(
                    Sanitize(CenterX.Value, DefaultCenterX),
                    Sanitize(CenterY.Value, DefaultCenterY),
                    Sanitize(CenterZ.Value, DefaultCenterZ));
                // Radius and Height are sanitised first and then clamped, since Mathf.Clamp
                // returns NaN unchanged. A Radius of 0.8 becomes 0.5, 0 becomes 0.0005 and NaN
                // becomes 0.011; a Height of 3 becomes 1.
                snapshot.Radius = ClampRadius(Sanitize(TriggerRadius.Value, DefaultRadius));
                snapshot.Height = ClampHeight(Sanitize(TriggerHeight.Value, DefaultHeight));
                snapshot.Axis = Direction.Value;
                snapshot.IncludeVanillaColliders = IncludeVanillaColliders.Value;
                snapshot.ClosedBoltAccessibility = ClosedBoltAccessibility.Value;
                snapshot.HeldRoundPassThrough = HeldRoundPassThrough.Value;
                // Same treatment inline with the 0.15 default: NaN gives 0.15, 0 gives 0.01 and 2
                // gives 1.
                snapshot.HeldRoundPassRange = Mathf.Clamp(Sanitize(HeldRoundPassRange.Value, 0.15f), 0.01f, 1f);
                snapshot.OpenBoltAccessWithoutLock = OpenBoltAccessWithoutLock.Value;
                snapshot.HandFeedAnyRound = HandFeedAnyRound.Value;
                snapshot.FixChamberRoundType = FixChamberRoundType.Value;
                snapshot.ShowTriggerColliders = DebugShowTriggers.Value;
                snapshot.ShowVanillaTriggers = DebugShowVanillaTriggers.Value;
                // Held to 0.05-1 so a debug shape cannot be made fully invisible; 0 becomes 0.05
                // and NaN becomes 0.35.
                snapshot.DebugAlpha = Mathf.Clamp(Sanitize(DebugAlpha.Value, DefaultAlpha), 0.05f, 1f);
                snapshot.Verbose = VerboseLogging.Value;
                // Assigned only after every field is read, so no reader sees defaults mixed with
                // new values.
                Cfg = snapshot;

                // When one of these options turns off, the gun state it last drove is put back once.
                bool closedBoltDriven = snapshot.Enabled && snapshot.ClosedBoltAccessibility;
                // The reset runs only on the change from driven to not driven. Example: with
                // Enabled and ClosedBoltAccessibility both on, the flag is true. Turning Enabled
                // off makes closedBoltDriven false, so ResetClosedBoltAccessibility runs once and
                // the flag becomes false. A later reload with either still off calls nothing.
                // Because the flag starts false, the first load in Awake never resets.
                if (_closedBoltWasDriven && !closedBoltDriven)
                {
                    ChamberTrigger.ResetClosedBoltAccessibility();
                }
                _closedBoltWasDriven = closedBoltDriven;

                bool boltLockDriven = snapshot.Enabled && snapshot.OpenBoltAccessWithoutLock;
                // Same one-time transition for the bolt catch requirement: the master switch or
                // OpenBoltAccessWithoutLock going off calls ResetBoltLockRequirement once.
                if (_openBoltWasDriven && !boltLockDriven)
                {
                    ChamberTrigger.ResetBoltLockRequirement();
                }
                _openBoltWasDriven = boltLockDriven;

                bool handFeedDriven = snapshot.Enabled && snapshot.HandFeedAnyRound;
                // And for the hand feeding gate, which RestoreHandFeeding undoes on the same
                // one-time transition.
                if (_handFeedWasDriven && !handFeedDriven)
                {
                    ChamberTrigger.RestoreHandFeeding();
                }
                _handFeedWasDriven = handFeedDriven;
            }
            catch (Exception e)
            {
                // Caught so that a bad value does not break the caller, which may be Awake, a
                // SettingChanged event or a file reload.
                Logger.LogWarning("Could not read the config, keeping the last good values: " + e.Message);
            }
        }

        private static ConfigSnapshot DefaultSnapshot()
        {
            // Has to agree with the defaults passed to Bind. Awake installs it before binding, so
            // patches read usable values even if binding fails, instead of a zeroed struct with
            // Enabled false.
            return new ConfigSnapshot
            {
                Enabled = true,
                Center = new Vector3(DefaultCenterX, DefaultCenterY, DefaultCenterZ),
                Radius = DefaultRadius,
                Height = DefaultHeight,
                Axis = TriggerAxis.Auto,
                IncludeVanillaColliders = false,
                ClosedBoltAccessibility = true,
                HeldRoundPassThrough = true,
                HeldRoundPassRange = 0.15f,
                OpenBoltAccessWithoutLock = true,
                HandFeedAnyRound = true,
                FixChamberRoundType = true,
                ShowTriggerColliders = false,
                ShowVanillaTriggers = false,
                DebugAlpha = DefaultAlpha,
                Verbose = false
            };
        }

        // NaN and Infinity pass every later comparison silently and end up in a collider or a transform.
        internal static float Sanitize(float value, float fallback)
        {
            // Sanitize(float.NaN, 0.011f) returns 0.011 and Sanitize(0.02f, 0.011f) returns 0.02;
            // finite values pass through, and any range limit is left to the caller.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }
            return value;
        }

        internal static float ClampRadius(float value)
        {
            // 0.0001 becomes 0.0005, 0.02 is kept, and 0.8 becomes 0.5.
            return Mathf.Clamp(value, 0.0005f, 0.5f);
        }

        internal static float ClampHeight(float value)
        {
            // 0 becomes 0.001, 0.13 is kept, and 2.5 becomes 1.
            return Mathf.Clamp(value, 0.001f, 1f);
        }

        // ------------------------------------------------------------------------
        // File watching
        // ------------------------------------------------------------------------

        // Re-reads every file this mod owns from disk, bypassing the once-per-second
        // rate limit.
        private static void ReloadFromDisk()
        {
            // A failed reload is only logged; the snapshot is still rebuilt from whatever the
            // entries hold, and the JSON file is still re-read.
            try
            {
                if (Instance != null && Instance.Config != null)
                {
                    Instance.Config.Reload();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config reload failed: " + e.Message);
            }
            ReloadConfigSnapshot();
            // Stamped after the reload so the watcher does not take the file it just read for a
            // new change and reload it again a second later.
            RememberConfigFileStamp();
            // Reloading the JSON here as well means a scene load or a .cfg edit also picks up JSON
            // edits the watcher has not reached yet.
            WeaponOverrides.Reload();
            _applyPending = true;
        }

        // Remembers the stamp of the file the last load came from, so the once-per-second watcher below
        // does not reload it all over again.
        private static void RememberConfigFileStamp()
        {
            // With no path there is nothing to stamp, and the previous stamp is left as it was.
            if (string.IsNullOrEmpty(_configFilePath))
            {
                return;
            }

            try
            {
                // A missing file records -1, the value no real timestamp matches.
                _configFileStamp = File.Exists(_configFilePath) ? File.GetLastWriteTimeUtc(_configFilePath).Ticks : -1L;
            }
            catch (Exception)
            {
                _configFileStamp = -1L;
            }
        }

        // Reloads the config the moment its file changes on disk, so settings can be retuned while the
        // game is running - change the cfg or the JSON file, save, and it is in effect at once.
        private static void CheckFilesChanged()
        {
            CheckConfigFileChanged();
            // The .cfg check reloads and sets the pending flag itself. The JSON check only reloads
            // its own entries and reports whether it did, so the flag for it is set here.
            if (WeaponOverrides.CheckFileChanged())
            {
                _applyPending = true;
            }
        }

        // Does the full reload, so the snapshot and the jobs done when an option turns off follow the
        // file as well as the bound entries.
        private static void CheckConfigFileChanged()
        {
            if (string.IsNullOrEmpty(_configFilePath))
            {
                return;
            }

            try
            {
                // A deleted file is not treated as a change, so the values already loaded stay in
                // effect until the file comes back.
                if (!File.Exists(_configFilePath))
                {
                    return;
                }

                // Compares for equality rather than for newer, so any change of write time counts,
                // including a file swapped for an older copy.
                if (File.GetLastWriteTimeUtc(_configFilePath).Ticks == _configFileStamp)
                {
                    return;
                }

                Logger.LogMessage("Config file changed on disk, reloading it.");
                // ReloadFromDisk stamps the file again, so this branch runs once per change on
                // disk.
                ReloadFromDisk();
            }
            catch (Exception)
            {
                // Retried on the next check.
            }
        }

        // ------------------------------------------------------------------------
        // Unity messages
        // ------------------------------------------------------------------------

        public void Awake()
        {
            // Instance and Logger come first because every later step, including the catch blocks,
            // logs through the static Logger.
            Instance = this;
            Logger = base.Logger;
            // Defaults go in before binding, so patches still read a complete snapshot if
            // BindConfig throws.
            Cfg = DefaultSnapshot();

            try
            {
                BindConfig();
                // Built once here directly, because the SettingChanged listeners only fire on
                // later changes.
                ReloadConfigSnapshot();
            }
            catch (Exception e)
            {
                Logger.LogError("Config could not be set up, the mod uses its built in defaults: " + e);
            }

            try
            {
                // Read in its own try block so that a failure only turns file watching off,
                // through a null path, and affects nothing else.
                _configFilePath = Config.ConfigFilePath;
            }
            catch (Exception)
            {
                _configFilePath = null;
            }
            // Stamped after binding, so if binding wrote the file, the first check does not take
            // that write for an edit.
            RememberConfigFileStamp();

            try
            {
                // Depends on _configFilePath being set above, since the JSON path is derived from
                // it.
                WeaponOverrides.Init(GetWeaponOverridePath());
            }
            catch (Exception e)
            {
                Logger.LogWarning("Weapon override file could not be set up: " + e.Message);
            }

            // The patch groups are applied after the snapshot and files are in place, so patched
            // methods find Cfg already filled.
            PatchGroup(typeof(ChamberTriggerPatch), "no gun will be given a trigger");
            PatchGroup(typeof(ClosedBoltAccessPatch), "closed bolt guns (AK/AR/FAL) will refuse a hand fed round");
            PatchGroup(typeof(AttachableClosedBoltAccessPatch), "an attached closed bolt gun will refuse a hand fed round");
            PatchGroup(typeof(HeldRoundPassPatch), "a held round cannot be pushed past a gun that is in the way");
            PatchGroup(typeof(OpenBoltLockPatch), "open bolt guns will need the bolt on its catch to take a round");

            try
            {
                // Each scene load re-reads both files and schedules a pass, so chambers in the new
                // scene are handled.
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not listen for scene loads: " + e.Message);
            }

            Logger.LogMessage("Hello, world! Sent from " + Id + " " + Version);
        }

        // After a scene load the files are re-read and every chamber is handled again.
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // ReloadFromDisk already sets the pending flag; the pass itself waits for the next
            // Update instead of running inside the scene load callback.
            try
            {
                ReloadFromDisk();
                _applyPending = true;
            }
            catch (Exception e)
            {
                // Draws on the same three-message error budget as Update.
                if (_updateErrors < 3)
                {
                    _updateErrors++;
                    Logger.LogError("Handling a scene load failed: " + e);
                }
            }
        }

        public void Update()
        {
            try
            {
                // Unscaled time keeps the once-per-second file check running while the game's time
                // scale is 0.
                float now = Time.unscaledTime;
                // Example: with the last check at 10.0, a frame at 10.7 skips the check, and a
                // frame at 11.05 runs it and records 11.05.
                if (now - _lastConfigCheck >= 1f)
                {
                    _lastConfigCheck = now;
                    CheckFilesChanged();
                }

                if (_applyPending)
                {
                    // Cleared before the call, so a change arriving during the pass sets it again
                    // for the next frame. A pass that throws is not retried every frame, only
                    // after the next change.
                    _applyPending = false;
                    ChamberTrigger.ApplyToAllChambers();
                }
            }
            catch (Exception e)
            {
                if (_updateErrors < 3)
                {
                    _updateErrors++;
                    Logger.LogError("Update failed: " + e);
                }
            }
        }

        private static string GetWeaponOverridePath()
        {
            // With no .cfg path there is no JSON path either. Otherwise a path ending in
            // Dravirix.AddChamberTriggerToEveryGun.cfg becomes the same path ending in
            // Dravirix.AddChamberTriggerToEveryGun.json.
            if (string.IsNullOrEmpty(_configFilePath))
            {
                return null;
            }
            // The JSON file sits next to the .cfg, with the same name.
            return Path.ChangeExtension(_configFilePath, ".json");
        }

        // Patches one class at a time, so a failure in one group leaves the others working.
        private void PatchGroup(Type patchClass, string whatBreaksWithoutIt)
        {
            try
            {
                // Every group is applied under the plugin's Id, so all of its patches share one
                // Harmony id.
                Harmony.CreateAndPatchAll(patchClass, Id);
                Logger.LogMessage("Patch group applied: " + patchClass.Name);
            }
            catch (Exception e)
            {
                Logger.LogError("Patch group " + patchClass.Name + " failed, " + whatBreaksWithoutIt + ": " + e);
            }
        }

        internal static void LogInfo(string message)
        {
            // Copies the static once and checks it, so a message sent before Awake is dropped
            // instead of throwing.
            var logger = Logger;
            if (logger != null)
            {
                logger.LogMessage(message);
            }
        }
    }

    // ============================================================================
    // json file definition
    // ============================================================================

    public sealed class WeaponOverrideFile
    {
        /// <summary>
        /// Root of the JSON file: one WeaponOverrides object keyed by weapon key, the ItemID the
        /// verbose log prints, with a WeaponOverride as each value. A file without this property
        /// deserialises with it null, which Load reports.
        /// </summary>
        public Dictionary<string, WeaponOverride> WeaponOverrides { get; set; }
    }

    // Every property is nullable so an entry only has to list what it changes.
    public sealed class WeaponOverride
    {
        public float? CenterX { get; set; }
        public float? CenterY { get; set; }
        public float? CenterZ { get; set; }
        public float? Radius { get; set; }
        public float? Height { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the axis by its name, such as "Z" or "Auto", rather
        /// than by its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TriggerAxis? Direction { get; set; }

        public bool? Enabled { get; set; }
    }

    // ============================================================================
    // Weapon overrides
    // ============================================================================

    public enum TriggerAxis
    {
        /// <summary>
        /// X, Y and Z carry 0, 1 and 2, the axis numbering Unity's CapsuleCollider.direction uses,
        /// while Auto sits outside that range at -1.
        /// </summary>
        Auto = -1,
        X = 0,
        Y = 1,
        Z = 2
    }

    /// <summary>
    /// Holds the per-weapon entries read from the JSON file and watches its write time the same way
    /// the plugin watches the .cfg. Until Init gives it a path, nothing is loaded and Find returns
    /// null for every key.
    /// </summary>
    internal static class WeaponOverrides
    {
        /// <summary>
        /// Keys are case-insensitive, so an entry keyed "abc" in the file matches the weapon key
        /// "ABC".
        /// </summary>
        private static readonly Dictionary<string, WeaponOverride> Entries =
            new Dictionary<string, WeaponOverride>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys already reported by LogKey; it is never cleared, so each weapon key is reported
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> LoggedKeys = new HashSet<string>();
        /// <summary>
        /// Overrides already reported by LogApplied; Load clears it, so each applied override is
        /// reported again after the file is re-read.
        /// </summary>
        private static readonly HashSet<string> LoggedOverrides = new HashSet<string>();

        private static string _filePath;
        /// <summary>
        /// Same convention as the .cfg stamp: -1 means no file or an unreadable time.
        /// </summary>
        private static long _fileStamp = -1;

        internal static string FilePath { get { return _filePath; } }
        internal static int Count { get { return Entries.Count; } }

        internal static void Init(string filePath)
        {
            _filePath = filePath;
            // With no path nothing is created, loaded or watched, and CheckFileChanged keeps
            // returning false.
            if (string.IsNullOrEmpty(filePath))
            {
                Log("No weapon override file path, only the .cfg settings are used.");
                return;
            }

            // Written with one example entry the first time, so there is a file to edit.
            try
            {
                // A failed creation only produces a warning; Load then finds no file and leaves
                // the entries empty.
                if (!File.Exists(filePath))
                {
                    Log("Weapon override file not found, creating an example one at " + filePath);
                    CreateExample(filePath);
                }
            }
            catch (Exception e)
            {
                AddChamberTriggerToEveryGun.Logger.LogWarning(
                    "Could not create the weapon override file: " + e.Message);
            }

            // Stamped after any example file was written, so that write is not picked up as an
            // edit on the first check.
            Load();
            RememberStamp();
        }

        /// <summary>
        /// An unconditional re-read used by the plugin's full reload; it returns true every time.
        /// </summary>
        internal static bool Reload()
        {
            Load();
            RememberStamp();
            return true;
        }

        // Returns true when the file on disk is newer than the last load, so the gun scan runs again.
        internal static bool CheckFileChanged()
        {
            if (string.IsNullOrEmpty(_filePath))
            {
                return false;
            }

            try
            {
                if (!File.Exists(_filePath))
                {
                    return false;
                }

                // Any change of write time counts, as with the .cfg. An I/O error returns false
                // and leaves the stamp, so the next check a second later tries again.
                if (File.GetLastWriteTimeUtc(_filePath).Ticks == _fileStamp)
                {
                    return false;
                }

                Log("Weapon override file changed on disk, reloading it.");
                Load();
                RememberStamp();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static WeaponOverride Find(string key)
        {
            // Null and empty keys return null without a lookup, since Dictionary.TryGetValue
            // throws on a null key.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            WeaponOverride entry;
            return Entries.TryGetValue(key, out entry) ? entry : null;
        }

        internal static void LogKey(string key)
        {
            // HashSet.Add returns false for a key already present, which limits this message to
            // once per key.
            if (!LoggedKeys.Add(key))
            {
                return;
            }
            Log("weapon key seen: " + key + "  (use this as the key in the JSON file)");
        }

        internal static void LogApplied(string key)
        {
            // The same once-only rule, except that this set is emptied by Load.
            if (!LoggedOverrides.Add(key))
            {
                return;
            }
            Log("weapon override applied: " + key);
        }

        private static void Load()
        {
            // Cleared before reading, so a missing, empty or broken file leaves nothing from the
            // previous load, and every weapon falls back to the .cfg.
            Entries.Clear();
            LoggedOverrides.Clear();

            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
            {
                return;
            }

            try
            {
                // Example of the shape read: {"WeaponOverrides": {"SomeItemID": {"Radius": 0.02}}}
                // gives one entry whose other properties stay null.
                WeaponOverrideFile file = JsonConvert.DeserializeObject<WeaponOverrideFile>(File.ReadAllText(_filePath));
                if (file == null || file.WeaponOverrides == null)
                {
                    Log("Weapon override file has no WeaponOverrides section, only the .cfg settings are used.");
                    return;
                }
                foreach (KeyValuePair<string, WeaponOverride> pair in file.WeaponOverrides)
                {
                    // Empty keys and null entries are skipped. Keys that differ only in case land
                    // in the same slot, so one of them replaces the other.
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value == null)
                    {
                        continue;
                    }
                    Entries[pair.Key] = pair.Value;
                }
                Log("Loaded " + Entries.Count.ToString() + " weapon override(s).");
            }
            catch (Exception e)
            {
                // Any failure empties the entries again, so a broken file means the .cfg settings
                // alone rather than a partial set.
                Entries.Clear();
                AddChamberTriggerToEveryGun.Logger.LogWarning(
                    "Weapon override file could not be read, only the .cfg settings are used: " + e.Message);
            }
        }

        private static void RememberStamp()
        {
            if (string.IsNullOrEmpty(_filePath))
            {
                return;
            }

            try
            {
                // A missing file records -1, as for the .cfg.
                _fileStamp = File.Exists(_filePath) ? File.GetLastWriteTimeUtc(_filePath).Ticks : -1L;
            }
            catch (Exception)
            {
                _fileStamp = -1L;
            }
        }

        // One worked example, under a name no real weapon has, so it can never take a gun over by accident.
        private static void CreateExample(string path)
        {
            WeaponOverrideFile file = new WeaponOverrideFile();
            file.WeaponOverrides = new Dictionary<string, WeaponOverride>();
            // The example uses the plugin's default numbers, so copying it under a real key starts
            // from the .cfg defaults.
            file.WeaponOverrides["Example_ReplaceWithAWeaponItemID"] = new WeaponOverride
            {
                CenterX = 0,
                CenterY = 0,
                CenterZ = -0.03f,
                Radius = 0.011f,
                Height = 0.13f,
                Direction = TriggerAxis.Auto,
                Enabled = true
            };
            // Indented output puts each property on its own line, and Direction is written as
            // "Auto" through its converter.
            File.WriteAllText(path, JsonConvert.SerializeObject(file, Formatting.Indented));
        }

        /// <summary>
        /// Routed through the plugin's LogInfo, so messages sent before the plugin's Awake are
        /// dropped.
        /// </summary>
        private static void Log(string message)
        {
            AddChamberTriggerToEveryGun.LogInfo(message);
        }
    }
}
