/*
 * Gives every scene chamber a trigger collider the mod can size, so a held round can be fed into
 * it by hand, and writes the game's values back when a chamber is given up. Process handles one
 * chamber: it merges the general settings with any override for the chamber's gun, then either
 * acquires a trigger through a ChamberTriggerMarker on the chamber object and writes sizes and
 * round type onto it, or releases a trigger it managed before. That marker is the state shared by
 * acquiring, releasing, the debug shape and the held-round search: it holds the driven collider,
 * the saved originals and the visual. Other entry points open held rounds for hand feeding, make
 * closed and open bolt chambers reachable, and have matching reset methods that run over every
 * loaded object. The sweeps catch exceptions and report them through ReportProblem, which writes
 * at most five warnings.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    // Finds every chamber and gives it a trigger collider the mod can size, so a held round can be
    // put into it by hand.
    //
    // A chamber gets one of two triggers:
    //
    //   * the one the game already put on the chamber object. It is adopted rather than doubled
    //     up, its original values are saved and written back when the chamber is given up.
    //   * a chamber without one gets a new capsule trigger on that object, nowhere else.
    //
    // The mod keeps the tag FVRFireArmChamber on the chamber object, and a chamber it puts a
    // trigger on gets IsManuallyChamberable; the original values are written back when the chamber
    // is given up.
    internal static class ChamberTrigger
    {
        /// <summary>
        /// Written onto each chamber object the mod acquires; Release writes the saved tag back
        /// only if one was read.
        /// </summary>
        private const string ChamberTag = "FVRFireArmChamber";
        /// <summary>
        /// Name of the debug primitive created as a child of a chamber object.
        /// </summary>
        private const string VisualName = "Dravirix_ChamberTriggerVisual";

        /// <summary>
        /// Colour of every debug shape; its alpha is not used, because SetDebugAlpha builds each
        /// tint from these three channels plus the DebugAlpha setting.
        /// </summary>
        private static readonly Color VisualColor = new Color(0.10f, 0.85f, 1f);
        /// <summary>
        /// Floor for each axis of a debug shape's scale, applied by Fit after taking absolute
        /// values, so a zero or negative collider dimension still gives a non-degenerate transform.
        /// </summary>
        private static readonly Vector3 MinimumVisualScale = new Vector3(0.001f, 0.001f, 0.001f);
        /// <summary>
        /// Tried in this order by FindTransparentShader; the first that Shader.Find returns and
        /// that has a colour or texture slot is used.
        /// </summary>
        private static readonly string[] CandidateShaders =
        {
            "Unlit/Transparent",
            "Legacy Shaders/Transparent/Diffuse",
            "Particles/Alpha Blended",
            "Legacy Shaders/Transparent/VertexLit"
        };

        /// <summary>
        /// One material for all debug shapes, built on first need by GetDebugMaterial; updating its
        /// tint changes every shape at once.
        /// </summary>
        private static Material _debugMaterial;
        /// <summary>
        /// Warnings written so far by ReportProblem; nothing here resets it, so after five the rest
        /// of the session is silent.
        /// </summary>
        private static int _problemCount;
        /// <summary>
        /// Each of these lets its message be logged at most once.
        /// </summary>
        private static bool _noShaderLogged;
        private static bool _oddColliderLogged;

        // The rounds the mod has switched hand feeding on for, so it can be switched back off at
        // shutdown. Only the first few distinct round names are logged.
        private static readonly List<FVRFireArmRound> OpenedRounds = new List<FVRFireArmRound>();
        /// <summary>
        /// Names already logged by LogRoundOpened; logging stops once it holds MaxOpenedRoundLogs
        /// entries.
        /// </summary>
        private static readonly HashSet<string> OpenedRoundNames = new HashSet<string>();
        private const int MaxOpenedRoundLogs = 10;

        /// <summary>
        /// Result buffer reused by FindGunToPassThrough; an overlap touching more than 32 colliders
        /// only reports the first 32.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[32];

        // One managed chamber's settings after every layer has been applied.
        private struct Settings
        {
            /// <summary>
            /// Process only acquires and sizes a trigger when this is true.
            /// </summary>
            public bool Enabled;
            public Vector3 Center;
            /// <summary>
            /// Half the width of the trigger; a box gets twice this on its two cross axes.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Length along the chosen axis for a capsule and a box; a sphere ignores it.
            /// </summary>
            public float Height;
            /// <summary>
            /// Auto lets ResolveAxis and ResolveBoxSize derive the axis from the collider itself.
            /// </summary>
            public TriggerAxis Axis;
        }

        // Adds (or updates) the trigger on one chamber.
        internal static void Process(FVRFireArmChamber chamber)
        {
            // Unity's overloaded equality makes a destroyed chamber compare equal to null too, so
            // it is skipped here.
            if (chamber == null)
            {
                return;
            }

            GameObject go = chamber.gameObject;
            if (go == null)
            {
                return;
            }

            AddChamberTriggerToEveryGun.ConfigSnapshot cfg = AddChamberTriggerToEveryGun.Cfg;

            // Once a marker exists its recorded collider is used instead of GetComponent, because
            // after Acquire adds a capsule, GetComponent would return the mod's own capsule and
            // mistake it for the game's.
            ChamberTriggerMarker marker = go.GetComponent<ChamberTriggerMarker>();
            bool hasVanillaCollider = marker != null ? marker.HasVanillaCollider : go.GetComponent<Collider>() != null;
            Collider vanilla = marker != null ? marker.VanillaCollider : go.GetComponent<Collider>();

            // Example: a chamber whose object already has a game box collider, with
            // IncludeVanillaColliders off and no override for its gun, gives wants false and is
            // left unmanaged.
            Settings settings = ResolveSettings(chamber, out bool hasOverride);
            bool wants = settings.Enabled && (!hasVanillaCollider || cfg.IncludeVanillaColliders || hasOverride);

            if (wants)
            {
                // The marker is created on the first pass that wants a trigger, so it records the
                // game's collider as it was before any change.
                if (marker == null)
                {
                    marker = go.AddComponent<ChamberTriggerMarker>();
                    marker.HasVanillaCollider = hasVanillaCollider;
                    marker.VanillaCollider = vanilla;
                }

                // On failure the method returns before SyncVisual, so no debug shape is drawn for
                // a chamber that could not be acquired.
                if (!Acquire(chamber, marker))
                {
                    return;
                }

                // Sizes go on first; the round type is aligned after the chamber has been made
                // manually chamberable.
                ApplySettings(marker, settings);
                AlignChamberRoundType(chamber, marker);
            }
            else if (marker != null && marker.Managed)
            {
                // Only a marker that is still Managed is released, so a chamber the mod never took
                // over keeps its values untouched.
                Release(marker);
            }

            // A marker made here only serves to draw the game's own trigger; Managed stays false,
            // so Release and FindGunToPassThrough ignore it.
            if (marker == null && cfg.ShowTriggerColliders && cfg.ShowVanillaTriggers &&
                vanilla != null && PrimitiveFor(vanilla) >= 0)
            {
                marker = go.AddComponent<ChamberTriggerMarker>();
                marker.HasVanillaCollider = true;
                marker.VanillaCollider = vanilla;
            }

            // SyncVisual returns at once for a null marker, so chambers without one get no debug
            // shape.
            SyncVisual(marker, cfg);
        }

        // Walks every live chamber in the scene.
        internal static void ApplyToAllChambers()
        {
            try
            {
                AddChamberTriggerToEveryGun.ConfigSnapshot cfg = AddChamberTriggerToEveryGun.Cfg;
                // FindObjectsOfTypeAll also returns prefabs and other objects not in any scene;
                // the scene.IsValid check below keeps only chambers in a loaded scene.
                FVRFireArmChamber[] chambers = Resources.FindObjectsOfTypeAll<FVRFireArmChamber>();
                if (chambers == null)
                {
                    return;
                }

                // Counts chambers handed to Process, whether or not they ended up managed.
                int done = 0;
                for (int i = 0; i < chambers.Length; i++)
                {
                    FVRFireArmChamber c = chambers[i];
                    if (c == null || c.gameObject == null || !c.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    Process(c);
                    done++;
                }

                if (cfg.Verbose)
                {
                    Log("Chamber triggers updated on " + done + " live chamber(s).");
                }
            }
            catch (Exception ex)
            {
                // An exception from one chamber ends the loop there; chambers processed before it
                // keep their changes.
                ReportProblem("Updating every chamber failed", ex);
            }
        }

        // Makes the chamber of a closed bolt gun reachable whenever the bolt is not fully forward.
        internal static void PublishAccessibility(ClosedBolt bolt)
        {
            // With either setting off the chamber's IsAccessible is not written, so whatever value
            // it has stays.
            if (!AddChamberTriggerToEveryGun.Cfg.Enabled || !AddChamberTriggerToEveryGun.Cfg.ClosedBoltAccessibility)
            {
                return;
            }

            if (bolt == null || bolt.Weapon == null)
            {
                return;
            }

            FVRFireArmChamber chamber = bolt.Weapon.Chamber;
            if (chamber == null)
            {
                return;
            }

            // Forward gives false; any other bolt position gives true, so the chamber opens as
            // soon as the bolt leaves battery.
            chamber.IsAccessible = bolt.CurPos != ClosedBolt.BoltPos.Forward;
        }

        /// <summary>
        /// Same rule as the ClosedBolt overload above, for the attachable bolt type and its own
        /// position enum.
        /// </summary>
        internal static void PublishAccessibility(AttachableClosedBolt bolt)
        {
            if (!AddChamberTriggerToEveryGun.Cfg.Enabled || !AddChamberTriggerToEveryGun.Cfg.ClosedBoltAccessibility)
            {
                return;
            }

            if (bolt == null || bolt.Weapon == null)
            {
                return;
            }

            FVRFireArmChamber chamber = bolt.Weapon.Chamber;
            if (chamber == null)
            {
                return;
            }

            chamber.IsAccessible = bolt.CurPos != AttachableClosedBolt.BoltPos.Forward;
        }

        /// <summary>
        /// Writes false onto every scene closed bolt chamber rather than a saved value, since
        /// PublishAccessibility keeps no record of what the chamber had before.
        /// </summary>
        internal static void ResetClosedBoltAccessibility()
        {
            try
            {
                ClosedBolt[] closedBolts = Resources.FindObjectsOfTypeAll<ClosedBolt>();
                if (closedBolts != null)
                {
                    for (int i = 0; i < closedBolts.Length; i++)
                    {
                        ClosedBolt bolt = closedBolts[i];
                        if (bolt != null && bolt.gameObject.scene.IsValid() && bolt.Weapon != null && bolt.Weapon.Chamber != null)
                        {
                            bolt.Weapon.Chamber.IsAccessible = false;
                        }
                    }
                }

                AttachableClosedBolt[] attachableBolts = Resources.FindObjectsOfTypeAll<AttachableClosedBolt>();
                if (attachableBolts != null)
                {
                    for (int i = 0; i < attachableBolts.Length; i++)
                    {
                        AttachableClosedBolt bolt = attachableBolts[i];
                        if (bolt != null && bolt.gameObject.scene.IsValid() && bolt.Weapon != null && bolt.Weapon.Chamber != null)
                        {
                            bolt.Weapon.Chamber.IsAccessible = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ReportProblem("Putting closed bolt chambers back out of reach failed", ex);
            }
        }

        // Points the chamber at a trigger the mod may move. True once one is in hand.
        private static bool Acquire(FVRFireArmChamber chamber, ChamberTriggerMarker marker)
        {
            // A Driver is only still set here for a capsule the mod added, because Release clears
            // it for an adopted collider; this path switches that disabled capsule back on and
            // reuses it.
            if (marker.Driver != null)
            {
                marker.Managed = true;
                marker.Driver.enabled = true;
                TagAsChamber(chamber.gameObject);
                // Written again on each acquire, because Release may have put the saved value back
                // in between.
                chamber.IsManuallyChamberable = true;
                return true;
            }

            GameObject go = chamber.gameObject;

            if (marker.HasVanillaCollider)
            {
                Collider vanilla = marker.VanillaCollider;
                // The game's collider was destroyed after the marker was made; the chamber is then
                // treated as having none and falls through to adding a capsule.
                if (vanilla == null)
                {
                    marker.HasVanillaCollider = false;
                }
                else
                {
                    // A mesh or any other collider type has no size this code can set, so the
                    // chamber is left unmanaged.
                    if (!IsResizable(vanilla))
                    {
                        LogOddCollider(chamber, vanilla);
                        return false;
                    }

                    // Saved before the first change is made; SaveOriginals does nothing on later
                    // calls, so the values kept are always the pre-mod ones.
                    SaveOriginals(marker, chamber, vanilla);
                    marker.Driver = vanilla;
                    marker.Adopted = true;
                    marker.Managed = true;
                    TagAsChamber(go);
                    chamber.IsManuallyChamberable = true;

                    if (AddChamberTriggerToEveryGun.Cfg.Verbose)
                    {
                        Log("Took over the chamber trigger the game gave " + Describe(go.transform));
                    }

                    return true;
                }
            }

            // Any collider still on the object here blocks adding a capsule, so the mod never
            // stacks a second collider onto one chamber.
            if (go.GetComponent<Collider>() != null)
            {
                return false;
            }

            // Its default size is replaced straight after by ApplySettings in Process.
            CapsuleCollider added = go.AddComponent<CapsuleCollider>();
            added.isTrigger = true;

            // With no game collider only the chamber's flag and tag are saved; Release later just
            // disables this capsule.
            SaveOriginals(marker, chamber, null);
            marker.Driver = added;
            marker.Adopted = false;
            marker.Managed = true;
            TagAsChamber(go);
            chamber.IsManuallyChamberable = true;

            if (AddChamberTriggerToEveryGun.Cfg.Verbose)
            {
                Log("Added a chamber trigger to " + Describe(go.transform));
            }

            return true;
        }

        // Writes the resolved settings onto the managed trigger.
        private static void ApplySettings(ChamberTriggerMarker marker, Settings settings)
        {
            // A null Driver means the collider was destroyed after Acquire; nothing is written
            // then.
            Collider collider = marker.Driver;
            if (collider == null)
            {
                return;
            }

            // Process calls this only when settings.Enabled is true, so this switches the trigger
            // on.
            collider.enabled = settings.Enabled;

            if (collider is CapsuleCollider capsule)
            {
                // An adopted solid collider becomes a trigger here too; Release writes its
                // original isTrigger back.
                capsule.isTrigger = true;
                capsule.center = settings.Center;
                // With Auto an adopted capsule keeps its own direction and an added one lies along
                // Z.
                capsule.direction = ResolveAxis(settings.Axis, capsule, marker.Adopted);
                capsule.radius = settings.Radius;
                capsule.height = settings.Height;
            }
            else if (collider is SphereCollider sphere)
            {
                sphere.isTrigger = true;
                sphere.center = settings.Center;
                sphere.radius = settings.Radius;
            }
            else if (collider is BoxCollider box)
            {
                box.isTrigger = true;
                box.center = settings.Center;
                // A box has no radius or height, so both are turned into a size; see
                // ResolveBoxSize.
                box.size = ResolveBoxSize(box.size, settings);
            }
        }

        // Makes the chamber take the round type its gun and magazine declare, or puts the original
        // type back when that setting is off.
        internal static void AlignChamberRoundType(FVRFireArmChamber chamber, ChamberTriggerMarker marker)
        {
            try
            {
                // With the fix off, a type the mod changed earlier is written back once, and the
                // saved flag is cleared so this only happens once.
                if (!AddChamberTriggerToEveryGun.Cfg.FixChamberRoundType)
                {
                    if (marker.RoundTypeSaved)
                    {
                        chamber.RoundType = marker.OriginalRoundType;
                        marker.RoundTypeSaved = false;
                        if (AddChamberTriggerToEveryGun.Cfg.Verbose)
                        {
                            Log("Put the round type of " + Describe(chamber.transform) + " back to " +
                                (int)marker.OriginalRoundType + ".");
                        }
                    }

                    return;
                }

                // DeclaredRoundType gives 0 when no gun is found; that, any other non-positive
                // value and a type equal to the current one all leave the chamber unchanged.
                int declared = DeclaredRoundType(chamber);
                int now = (int)chamber.RoundType;
                if (declared <= 0 || declared == now)
                {
                    return;
                }

                // A declared type the game's list does not contain is never written.
                if (!IsKnownRoundType(declared))
                {
                    return;
                }

                // Only the first original is saved, so after several changes Release still writes
                // back the type the chamber had before the mod.
                if (!marker.RoundTypeSaved)
                {
                    marker.RoundTypeSaved = true;
                    marker.OriginalRoundType = chamber.RoundType;
                }

                chamber.RoundType = (FireArmRoundType)declared;

                if (AddChamberTriggerToEveryGun.Cfg.Verbose)
                {
                    Log("The chamber of " + Describe(chamber.transform) + " was marked round type " + now +
                        ", which is not what the gun takes; it now takes " + declared +
                        ", the ammo its gun and magazine declare.");
                }
            }
            catch (Exception ex)
            {
                ReportProblem("Making a chamber take its gun's ammo failed", ex);
            }
        }

        // The round type the chamber's own gun and magazine declare, or 0 if there is neither.
        private static int DeclaredRoundType(FVRFireArmChamber chamber)
        {
            // Firearm can be unset on the chamber, so the gun is searched up the hierarchy
            // instead.
            FVRFireArm gun = chamber.Firearm;
            if (gun == null)
            {
                gun = chamber.GetComponentInParent<FVRFireArm>();
            }

            if (gun == null)
            {
                return 0;
            }

            // A magazine-fed gun's magazine is what actually declares the ammo.
            if (gun.Magazine != null)
            {
                // Example: a gun whose magazine is loaded reports the magazine's type even if the
                // gun's own RoundType differs.
                return (int)gun.Magazine.RoundType;
            }

            return (int)gun.RoundType;
        }

        // Only a round type the game's ammo table knows is written onto a chamber.
        private static bool IsKnownRoundType(int roundType)
        {
            try
            {
                // An empty or missing list rejects every type, so no chamber type is changed.
                List<FireArmRoundType> known = AM.STypeList;
                if (known == null || known.Count == 0)
                {
                    return false;
                }

                return known.Contains((FireArmRoundType)roundType);
            }
            catch (Exception)
            {
                // An unreadable table is not a reason to write a value the game cannot use.
                return false;
            }
        }

        /// <summary>
        /// Undoes Acquire for one marker; the marker itself stays on the object so a later Acquire
        /// can reuse its saved values.
        /// </summary>
        private static void Release(ChamberTriggerMarker marker)
        {
            Collider driver = marker.Driver;
            // Cleared first so FindGunToPassThrough stops treating this trigger as a gun's even if
            // a later step throws.
            marker.Managed = false;

            if (driver != null)
            {
                // An adopted collider gets every saved value back and the marker forgets it;
                // OriginalsSaved stays true, so a later re-adoption keeps the first saved values
                // instead of saving again.
                if (marker.Adopted)
                {
                    SetCenter(driver, marker.OriginalCenter);
                    driver.isTrigger = marker.OriginalIsTrigger;
                    driver.enabled = marker.OriginalEnabled;

                    if (driver is CapsuleCollider capsule)
                    {
                        capsule.radius = marker.OriginalRadius;
                        capsule.height = marker.OriginalHeight;
                        capsule.direction = marker.OriginalCapsuleDirection;
                    }
                    else if (driver is SphereCollider sphere)
                    {
                        sphere.radius = marker.OriginalRadius;
                    }
                    else if (driver is BoxCollider box)
                    {
                        box.size = marker.OriginalBoxSize;
                    }

                    marker.Adopted = false;
                    marker.Driver = null;
                }
                else
                {
                    // A capsule the mod added is only disabled and stays as Driver, so the next
                    // Acquire switches it back on instead of adding another.
                    driver.enabled = false;
                }
            }

            // Only undone when originals were saved, meaning the mod actually changed this
            // chamber.
            FVRFireArmChamber chamber = marker.gameObject.GetComponent<FVRFireArmChamber>();
            if (chamber != null && marker.OriginalsSaved)
            {
                chamber.IsManuallyChamberable = marker.OriginalManuallyChamberable;

                if (marker.RoundTypeSaved)
                {
                    chamber.RoundType = marker.OriginalRoundType;
                    marker.RoundTypeSaved = false;
                }
            }

            // A null or empty saved tag means reading it failed, so the current tag is left.
            if (marker.OriginalsSaved && !string.IsNullOrEmpty(marker.OriginalTag))
            {
                try
                {
                    marker.gameObject.tag = marker.OriginalTag;
                }
                catch (Exception)
                {
                    // An unknown tag throws in Unity; leaving FVRFireArmChamber on the chamber
                    // is the lesser fault.
                }
            }

            // Process calls SyncVisual right after this, which can draw the game's own trigger
            // again if that view is enabled.
            DropVisual(marker);

            if (AddChamberTriggerToEveryGun.Cfg.Verbose)
            {
                Log("Let go of the chamber trigger of " + Describe(marker.transform));
            }
        }

        // What was there before the mod touched the chamber, written back at shutdown.
        private static void SaveOriginals(ChamberTriggerMarker marker, FVRFireArmChamber chamber, Collider vanilla)
        {
            // Only the first call records anything, so values written by the mod are never saved
            // as originals.
            if (marker.OriginalsSaved)
            {
                return;
            }

            marker.OriginalsSaved = true;
            marker.OriginalManuallyChamberable = chamber.IsManuallyChamberable;

            try
            {
                // Read inside try because reading a tag can throw; a failed read leaves null,
                // which Release treats as nothing to restore.
                marker.OriginalTag = chamber.gameObject.tag;
            }
            catch (Exception)
            {
                marker.OriginalTag = null;
            }

            // The added-capsule case: there is no game collider whose values need keeping.
            if (vanilla == null)
            {
                return;
            }

            // Centre and size are read per collider type; a type with none of them keeps the
            // marker's defaults.
            marker.OriginalCenter = GetCenter(vanilla);
            marker.OriginalIsTrigger = vanilla.isTrigger;
            marker.OriginalEnabled = vanilla.enabled;

            if (vanilla is CapsuleCollider capsule)
            {
                marker.OriginalRadius = capsule.radius;
                marker.OriginalHeight = capsule.height;
                marker.OriginalCapsuleDirection = capsule.direction;
            }
            else if (vanilla is SphereCollider sphere)
            {
                marker.OriginalRadius = sphere.radius;
            }
            else if (vanilla is BoxCollider box)
            {
                marker.OriginalBoxSize = box.size;
            }
        }

        // The defaults, then the override for the chamber's gun.
        private static Settings ResolveSettings(FVRFireArmChamber chamber, out bool hasOverride)
        {
            AddChamberTriggerToEveryGun.ConfigSnapshot cfg = AddChamberTriggerToEveryGun.Cfg;

            Settings settings;
            settings.Enabled = cfg.Enabled;
            settings.Center = cfg.Center;
            settings.Radius = cfg.Radius;
            settings.Height = cfg.Height;
            settings.Axis = cfg.Axis;

            hasOverride = false;

            // No key means no override can apply, so the general settings are returned with
            // hasOverride false.
            string weaponKey = ResolveWeaponKey(chamber);
            if (string.IsNullOrEmpty(weaponKey))
            {
                return settings;
            }

            if (cfg.Verbose)
            {
                WeaponOverrides.LogKey(weaponKey);
            }

            WeaponOverride weapon = WeaponOverrides.Find(weaponKey);
            if (weapon == null)
            {
                return settings;
            }

            // Set even when the override only changes sizes, which lets Process manage a chamber
            // with a game collider although IncludeVanillaColliders is off.
            hasOverride = true;
            if (cfg.Verbose)
            {
                WeaponOverrides.LogApplied(weaponKey);
            }

            if (weapon.Enabled.HasValue)
            {
                // An override can switch a gun off, but not on while the mod itself is off.
                settings.Enabled = cfg.Enabled && weapon.Enabled.Value;
            }
            // Each centre axis is replaced on its own, so an override giving only Y keeps the
            // general X and Z.
            if (weapon.CenterX.HasValue)
            {
                settings.Center.x = AddChamberTriggerToEveryGun.Sanitize(weapon.CenterX.Value, settings.Center.x);
            }
            if (weapon.CenterY.HasValue)
            {
                settings.Center.y = AddChamberTriggerToEveryGun.Sanitize(weapon.CenterY.Value, settings.Center.y);
            }
            if (weapon.CenterZ.HasValue)
            {
                settings.Center.z = AddChamberTriggerToEveryGun.Sanitize(weapon.CenterZ.Value, settings.Center.z);
            }
            // Radius and height from an override also pass through the clamps; the general values
            // are used as they come from the config.
            if (weapon.Radius.HasValue)
            {
                settings.Radius = AddChamberTriggerToEveryGun.ClampRadius(
                    AddChamberTriggerToEveryGun.Sanitize(weapon.Radius.Value, settings.Radius));
            }
            if (weapon.Height.HasValue)
            {
                settings.Height = AddChamberTriggerToEveryGun.ClampHeight(
                    AddChamberTriggerToEveryGun.Sanitize(weapon.Height.Value, settings.Height));
            }
            // Replaces the axis outright, including with Auto.
            if (weapon.Direction.HasValue)
            {
                settings.Axis = weapon.Direction.Value;
            }

            return settings;
        }

        // The ObjectWrapper ItemID when there is one, otherwise the gun's name with Unity's
        // '(Clone)' suffix removed.
        private static string ResolveWeaponKey(FVRFireArmChamber chamber)
        {
            // Example: a gun object named Rifle(Clone) with no ItemID gives the key Rifle;
            // Rifle(Clone)(Clone) gives Rifle(Clone), since only one suffix is removed.
            try
            {
                FVRFireArm gun = chamber.Firearm;
                if (gun == null)
                {
                    gun = chamber.GetComponentInParent<FVRFireArm>();
                }

                if (gun == null)
                {
                    return null;
                }

                // An ItemID wins over the object name whenever it is non-empty.
                if (gun.ObjectWrapper != null && !string.IsNullOrEmpty(gun.ObjectWrapper.ItemID))
                {
                    return gun.ObjectWrapper.ItemID;
                }

                string name = gun.gameObject.name;
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                // Ordinal so the suffix match does not depend on the current culture.
                const string Clone = "(Clone)";
                if (name.EndsWith(Clone, StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - Clone.Length);
                }

                return name;
            }
            catch (Exception)
            {
                // An unreadable gun name is no reason to skip the chamber; the general settings apply.
                return null;
            }
        }

        // An adopted trigger keeps the collider's own axis unless the setting says otherwise; a
        // trigger the mod added defaults to Z.
        private static int ResolveAxis(TriggerAxis axis, CapsuleCollider capsule, bool adopted)
        {
            // Any axis other than Auto is cast straight to the capsule's direction integer.
            if (axis != TriggerAxis.Auto)
            {
                return (int)axis;
            }

            return adopted ? capsule.direction : (int)TriggerAxis.Z;
        }

        // The box is the trigger's diameter wide on every axis and the trigger's height long along
        // the chosen axis.
        private static Vector3 ResolveBoxSize(Vector3 current, Settings settings)
        {
            // Example: box size (0.02, 0.02, 0.08) with Auto picks Z; radius 0.01 and height 0.05
            // then give (0.02, 0.02, 0.05).
            int axis = settings.Axis == TriggerAxis.Auto ? LongestAxis(current) : (int)settings.Axis;

            float diameter = settings.Radius * 2f;
            Vector3 size = new Vector3(diameter, diameter, diameter);
            SetComponent(ref size, axis, settings.Height);
            return size;
        }

        // The axis along which the given size is longest.
        private static int LongestAxis(Vector3 size)
        {
            float x = Mathf.Abs(size.x);
            float y = Mathf.Abs(size.y);
            float z = Mathf.Abs(size.z);
            // Ties go to X first, then Y, so a cube gives 0.
            if (x >= y && x >= z)
            {
                return 0;
            }
            return y >= z ? 1 : 2;
        }

        /// <summary>
        /// Any axis other than 0 or 1 writes Z.
        /// </summary>
        private static void SetComponent(ref Vector3 vector, int axis, float value)
        {
            if (axis == 0)
            {
                vector.x = value;
            }
            else if (axis == 1)
            {
                vector.y = value;
            }
            else
            {
                vector.z = value;
            }
        }

        /// <summary>
        /// Any collider type without a centre gives zero.
        /// </summary>
        private static Vector3 GetCenter(Collider collider)
        {
            if (collider is CapsuleCollider capsule)
            {
                return capsule.center;
            }
            if (collider is SphereCollider sphere)
            {
                return sphere.center;
            }
            if (collider is BoxCollider box)
            {
                return box.center;
            }
            return Vector3.zero;
        }

        private static void SetCenter(Collider collider, Vector3 center)
        {
            if (collider is CapsuleCollider capsule)
            {
                capsule.center = center;
            }
            else if (collider is SphereCollider sphere)
            {
                sphere.center = center;
            }
            else if (collider is BoxCollider box)
            {
                box.center = center;
            }
        }

        /// <summary>
        /// The three types whose size ApplySettings, SaveOriginals and Release know how to read and
        /// write.
        /// </summary>
        private static bool IsResizable(Collider collider)
        {
            return collider is CapsuleCollider || collider is SphereCollider || collider is BoxCollider;
        }

        private static void LogOddCollider(FVRFireArmChamber chamber, Collider collider)
        {
            // The first such chamber is logged and the rest stay silent.
            if (_oddColliderLogged)
            {
                return;
            }

            _oddColliderLogged = true;
            Log("A chamber trigger of a type that has no size (a " + collider.GetType().Name +
                " on " + Describe(chamber.transform) + ") was left alone. Only capsule, sphere and box " +
                "triggers can be resized.");
        }

        private static void TagAsChamber(GameObject go)
        {
            try
            {
                // Written only when different, so an object that already has the tag is not
                // touched.
                if (go.tag != ChamberTag)
                {
                    go.tag = ChamberTag;
                }
            }
            catch (Exception ex)
            {
                ReportProblem("Could not tag a chamber object as FVRFireArmChamber", ex);
            }
        }

        // Prepares a held round: hand feeding switched on and, if enabled, the pass-through helper.
        internal static void WatchHeldRound(FVRFireArmRound round)
        {
            // Also covers a round whose object has been destroyed.
            if (round == null || round.gameObject == null)
            {
                return;
            }

            AddChamberTriggerToEveryGun.ConfigSnapshot cfg = AddChamberTriggerToEveryGun.Cfg;
            if (!cfg.Enabled)
            {
                return;
            }

            // Off means rounds keep whatever hand-feeding flag they have.
            if (cfg.HandFeedAnyRound)
            {
                AllowHandFeeding(round);
            }

            // At most one helper per round object, however often the round is picked up.
            if (cfg.HeldRoundPassThrough && round.gameObject.GetComponent<HeldRoundPassThrough>() == null)
            {
                round.gameObject.AddComponent<HeldRoundPassThrough>();
            }
        }

        // Switches hand feeding on for one round, once, and remembers it so it can be switched
        // back off at shutdown.
        internal static void AllowHandFeeding(FVRFireArmRound round)
        {
            // A round already open is not recorded, so RestoreHandFeeding never closes a round the
            // mod did not open.
            if (round.isManuallyChamberable)
            {
                return;
            }

            round.isManuallyChamberable = true;

            // Reached only when the round's flag was off again; the scan keeps a round from being
            // listed twice.
            for (int i = 0; i < OpenedRounds.Count; i++)
            {
                if (OpenedRounds[i] == round)
                {
                    return;
                }
            }

            OpenedRounds.Add(round);
            LogRoundOpened(round);
        }

        // Switches hand feeding off on every round the mod opened it on, and forgets them.
        internal static void RestoreHandFeeding()
        {
            try
            {
                int restored = 0;
                for (int i = 0; i < OpenedRounds.Count; i++)
                {
                    FVRFireArmRound round = OpenedRounds[i];
                    // Unity null also catches rounds destroyed since they were opened; those are
                    // skipped and not counted.
                    if (round == null)
                    {
                        continue;
                    }

                    round.isManuallyChamberable = false;
                    restored++;
                }

                // Both are cleared, so name logging starts over if rounds are opened again.
                OpenedRounds.Clear();
                OpenedRoundNames.Clear();

                if (AddChamberTriggerToEveryGun.Cfg.Verbose)
                {
                    Log("Put hand feeding back on " + restored + " round(s) the mod had opened up.");
                }
            }
            catch (Exception ex)
            {
                ReportProblem("Putting hand feeding back on the rounds the mod opened failed", ex);
            }
        }

        private static void LogRoundOpened(FVRFireArmRound round)
        {
            if (!AddChamberTriggerToEveryGun.Cfg.Verbose)
            {
                return;
            }

            string name;
            try
            {
                name = round.gameObject != null ? round.gameObject.name : "a round";
            }
            catch (Exception)
            {
                name = "a round";
            }

            // Example: after ten distinct names have been logged, an eleventh is skipped, and a
            // name seen before is never logged twice.
            if (OpenedRoundNames.Count >= MaxOpenedRoundLogs || !OpenedRoundNames.Add(name))
            {
                return;
            }

            Log("Opened " + name + " for hand feeding: the round itself ships with hand feeding " +
                "switched off, and a held round ignores every chamber until it is on.");
        }

        // Looks only for the triggers the mod manages, so any other object's trigger cannot be
        // mistaken for a gun's.
        internal static bool FindGunToPassThrough(FVRFireArmRound round, float range, out FVRPhysicalObject gun)
        {
            gun = null;
            // A zero or negative range falls back to 0.05.
            if (range <= 0f)
            {
                range = 0.05f;
            }

            // ~0 covers every layer, and Collide makes triggers count, which is what the mod's
            // chamber triggers are.
            int count = Physics.OverlapSphereNonAlloc(round.transform.position, range, OverlapBuffer,
                ~0, QueryTriggerInteraction.Collide);

            for (int i = 0; i < count; i++)
            {
                Collider c = OverlapBuffer[i];
                if (c == null)
                {
                    continue;
                }

                // Only a marker on the collider's own object counts, and only a Managed one, so a
                // marker made just to draw the game's trigger is skipped.
                ChamberTriggerMarker marker = c.GetComponent<ChamberTriggerMarker>();
                if (marker == null || !marker.Managed)
                {
                    continue;
                }

                // The first hit in buffer order that belongs to another physical object wins; the
                // round's own colliders are passed over.
                FVRPhysicalObject owner = c.GetComponentInParent<FVRPhysicalObject>();
                if (owner == null || owner == round)
                {
                    continue;
                }

                gun = owner;
                return true;
            }

            return false;
        }

        internal static void LogPassThrough(FVRPhysicalObject gun, int roundColliders, int gunColliders)
        {
            Log("Held round pass-through: " + roundColliders + " round collider(s) ignoring " +
                gunColliders + " collider(s) of " + Describe(gun.transform));
        }

        // Removes the bolt-lock requirement for chamber access, remembering the original value on
        // the bolt so it can be written back at shutdown.
        internal static void RelaxBoltLockRequirement(OpenBoltReceiverBolt bolt)
        {
            // The original flag is saved once; later calls find the marker and do not overwrite it
            // with the false written below.
            if (bolt == null || bolt.gameObject == null)
            {
                return;
            }

            AddChamberTriggerToEveryGun.ConfigSnapshot cfg = AddChamberTriggerToEveryGun.Cfg;
            if (!cfg.Enabled || !cfg.OpenBoltAccessWithoutLock)
            {
                return;
            }

            if (bolt.gameObject.GetComponent<BoltLockMarker>() == null)
            {
                BoltLockMarker memory = bolt.gameObject.AddComponent<BoltLockMarker>();
                memory.OriginalValue = bolt.IsBoltLockbackRequiredForChamberAccessibility;
            }

            // Logged only when the flag actually changes.
            if (bolt.IsBoltLockbackRequiredForChamberAccessibility)
            {
                bolt.IsBoltLockbackRequiredForChamberAccessibility = false;
                if (cfg.Verbose)
                {
                    Log("Bolt lock requirement removed from " + Describe(bolt.transform));
                }
            }
        }

        internal static void ResetBoltLockRequirement()
        {
            try
            {
                // Only bolts carrying a BoltLockMarker were changed, so only they get their value
                // back.
                OpenBoltReceiverBolt[] bolts = Resources.FindObjectsOfTypeAll<OpenBoltReceiverBolt>();
                if (bolts == null)
                {
                    return;
                }

                for (int i = 0; i < bolts.Length; i++)
                {
                    OpenBoltReceiverBolt bolt = bolts[i];
                    if (bolt == null || bolt.gameObject == null)
                    {
                        continue;
                    }

                    BoltLockMarker marker = bolt.gameObject.GetComponent<BoltLockMarker>();
                    if (marker == null)
                    {
                        continue;
                    }

                    bolt.IsBoltLockbackRequiredForChamberAccessibility = marker.OriginalValue;
                    // Removing the marker lets a later RelaxBoltLockRequirement save the value
                    // again.
                    UnityEngine.Object.Destroy(marker);
                }
            }
            catch (Exception ex)
            {
                ReportProblem("Putting the bolt lock requirement back failed", ex);
            }
        }

        // Shows the managed trigger (or, if enabled, the game's own one) as a transparent debug shape.
        private static void SyncVisual(ChamberTriggerMarker marker, AddChamberTriggerToEveryGun.ConfigSnapshot cfg)
        {
            if (marker == null)
            {
                return;
            }

            // A managed trigger is always the one shown; the game's own is shown only when nothing
            // is managed and ShowVanillaTriggers is on.
            bool managed = marker.Managed && marker.Driver != null;

            Collider shown = null;
            if (managed)
            {
                shown = marker.Driver;
            }
            else if (cfg.ShowVanillaTriggers)
            {
                shown = marker.VanillaCollider;
            }

            // With debug display off, or a collider with no primitive shape, any existing visual
            // is removed.
            int primitive = cfg.ShowTriggerColliders ? PrimitiveFor(shown) : -1;
            if (primitive < 0)
            {
                DropVisual(marker);
                return;
            }

            // The shape is rebuilt only when it is missing or the collider's type changed, e.g.
            // from capsule to box.
            if (marker.Visual == null || marker.VisualPrimitive != primitive)
            {
                DropVisual(marker);
                marker.Visual = CreateVisual(marker.transform, primitive);
                // A failed build records -1, so the next sync tries again.
                marker.VisualPrimitive = marker.Visual == null ? -1 : primitive;
                if (marker.Visual == null)
                {
                    return;
                }
            }

            if (_debugMaterial != null)
            {
                // Alpha is refreshed on every sync so a changed DebugAlpha setting shows without
                // rebuilding shapes.
                SetDebugAlpha(_debugMaterial, cfg.DebugAlpha);
            }

            Transform t = marker.Visual.transform;
            // The visual is a child of the chamber object that also holds the collider, so the
            // collider's local centre is the right local position.
            t.localPosition = GetCenter(shown);

            if (shown is CapsuleCollider capsule)
            {
                t.localRotation = CapsuleRotation(capsule.direction);
                // Unity's capsule primitive is 1 wide and 2 tall at unit scale, so radius 0.01 and
                // height 0.06 give scale (0.02, 0.03, 0.02).
                t.localScale = Fit(new Vector3(capsule.radius * 2f, capsule.height * 0.5f, capsule.radius * 2f));
            }
            else if (shown is SphereCollider sphere)
            {
                t.localRotation = Quaternion.identity;
                // The sphere primitive has a diameter of 1, so the scale is twice the radius on
                // each axis.
                t.localScale = Fit(new Vector3(sphere.radius * 2f, sphere.radius * 2f, sphere.radius * 2f));
            }
            else if (shown is BoxCollider box)
            {
                t.localRotation = Quaternion.identity;
                // The cube primitive is 1 on each side, so the box size is the scale.
                t.localScale = Fit(box.size);
            }
        }

        /// <summary>
        /// The returned value is the PrimitiveType index, or -1 for null and every other collider
        /// type.
        /// </summary>
        private static int PrimitiveFor(Collider collider)
        {
            if (collider is CapsuleCollider)
            {
                return (int)PrimitiveType.Capsule;
            }
            if (collider is SphereCollider)
            {
                return (int)PrimitiveType.Sphere;
            }
            if (collider is BoxCollider)
            {
                return (int)PrimitiveType.Cube;
            }
            return -1;
        }

        private static Quaternion CapsuleRotation(int direction)
        {
            // A capsule primitive stands along Y; turn it onto X or Z to match the collider.
            if (direction == 0)
            {
                // Turning 90 degrees about Z lays the Y-standing capsule along X; 90 degrees about
                // X lays it along Z.
                return Quaternion.Euler(0f, 0f, 90f);
            }
            if (direction == 2)
            {
                return Quaternion.Euler(90f, 0f, 0f);
            }
            return Quaternion.identity;
        }

        private static Vector3 Fit(Vector3 scale)
        {
            // Example: a box size of (0, -0.04, 0.02) becomes (0.001, 0.04, 0.02).
            scale.x = Mathf.Max(Mathf.Abs(scale.x), MinimumVisualScale.x);
            scale.y = Mathf.Max(Mathf.Abs(scale.y), MinimumVisualScale.y);
            scale.z = Mathf.Max(Mathf.Abs(scale.z), MinimumVisualScale.z);
            return scale;
        }

        private static void DropVisual(ChamberTriggerMarker marker)
        {
            if (marker.Visual != null)
            {
                // The marker's fields are cleared at once, even though Unity removes the object
                // only later in the frame.
                UnityEngine.Object.Destroy(marker.Visual);
            }

            marker.Visual = null;
            marker.VisualPrimitive = -1;
        }

        private static GameObject CreateVisual(Transform parent, int primitive)
        {
            try
            {
                // No material, because no transparent shader was found, means no visual at all.
                Material material = GetDebugMaterial(AddChamberTriggerToEveryGun.Cfg.DebugAlpha);
                if (material == null)
                {
                    return null;
                }

                // A primitive ships its own collider; it is disabled and removed so the
                // debug shape cannot touch anything.
                GameObject visual = GameObject.CreatePrimitive((PrimitiveType)primitive);
                visual.name = VisualName;
                // Matches the chamber's layer so the shape follows the same camera and layer
                // rules.
                visual.layer = parent.gameObject.layer;

                Collider own = visual.GetComponent<Collider>();
                if (own != null)
                {
                    own.enabled = false;
                    // Disabled first because Destroy only takes effect later in the frame, and
                    // until then the collider could still take part in physics.
                    UnityEngine.Object.Destroy(own);
                }

                MeshRenderer rendering = visual.GetComponent<MeshRenderer>();
                if (rendering != null)
                {
                    rendering.sharedMaterial = material;
                    // Shadows are switched off so the debug shape does not darken the gun.
                    rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rendering.receiveShadows = false;
                }

                // worldPositionStays false keeps the local transform that SyncVisual sets relative
                // to the chamber.
                visual.transform.SetParent(parent, false);
                return visual;
            }
            catch (Exception ex)
            {
                ReportProblem("Could not build the debug shape", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null while no shader is found; the shader search then runs again on the next
        /// call, with the message written only once.
        /// </summary>
        private static Material GetDebugMaterial(float alpha)
        {
            if (_debugMaterial != null)
            {
                SetDebugAlpha(_debugMaterial, alpha);
                return _debugMaterial;
            }

            Shader shader = FindTransparentShader();
            if (shader == null)
            {
                if (!_noShaderLogged)
                {
                    _noShaderLogged = true;
                    Log("No transparent shader is available in this game build, so the debug view stays " +
                        "empty. Everything else still works.");
                }

                return null;
            }

            _debugMaterial = new Material(shader);
            _debugMaterial.name = "Dravirix_ChamberTriggerDebug";
            // 3000 is Unity's Transparent queue, so the shape draws after opaque geometry.
            _debugMaterial.renderQueue = 3000;
            SetDebugAlpha(_debugMaterial, alpha);
            return _debugMaterial;
        }

        private static void SetDebugAlpha(Material material, float alpha)
        {
            Color c = new Color(VisualColor.r, VisualColor.g, VisualColor.b, alpha);

            // The tint goes into the first slot the shader has, checked in this order.
            if (material.HasProperty("_Color"))
            {
                material.color = c;
            }
            else if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", c);
            }
            else if (material.HasProperty("_MainTex"))
            {
                // A shader with only a texture slot is given a one-pixel texture in the tint
                // colour; later alpha changes repaint that pixel in place.
                Texture2D tex = material.mainTexture as Texture2D;
                if (tex == null)
                {
                    material.mainTexture = CreateAlphaTexture(alpha);
                }
                else
                {
                    tex.SetPixel(0, 0, c);
                    tex.Apply();
                }
            }
        }

        private static Texture2D CreateAlphaTexture(float alpha)
        {
            // ARGB32 keeps the alpha channel; no mipmaps are needed for a single pixel.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            tex.SetPixel(0, 0, new Color(VisualColor.r, VisualColor.g, VisualColor.b, alpha));
            tex.Apply();
            return tex;
        }

        // Tries the known transparent shaders by name first, then borrows the shader of any loaded
        // transparent material that has a colour slot.
        private static Shader FindTransparentShader()
        {
            for (int i = 0; i < CandidateShaders.Length; i++)
            {
                Shader shader = Shader.Find(CandidateShaders[i]);
                if (shader != null && HasColorSlot(shader))
                {
                    Log("Debug shapes are drawn with the shader " + shader.name + ".");
                    return shader;
                }
            }

            // Fallback: any loaded material whose shader queue is 3000 or above and has a colour
            // slot lends its shader.
            UnityEngine.Object[] materials = Resources.FindObjectsOfTypeAll(typeof(Material));
            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials[i] as Material;
                    if (m == null || m.shader == null || m.shader.renderQueue < 3000)
                    {
                        continue;
                    }

                    if (m.HasProperty("_Color") || m.HasProperty("_TintColor"))
                    {
                        Log("Debug shapes are drawn with the shader " + m.shader.name +
                            " (borrowed from " + m.name + ").");
                        return m.shader;
                    }
                }
            }

            return null;
        }

        private static bool HasColorSlot(Shader shader)
        {
            Material probe = null;
            try
            {
                // A throwaway material built only to ask which properties the shader has; finally
                // destroys it whether or not the check throws.
                probe = new Material(shader);
                return probe.HasProperty("_Color") || probe.HasProperty("_TintColor") ||
                       probe.HasProperty("_MainTex");
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }
        }

        private static string Describe(Transform t)
        {
            try
            {
                // Example: a chamber named Chamber under a root named Gun is described as
                // Gun/Chamber.
                return t.root.name + "/" + t.name;
            }
            catch (Exception)
            {
                return "a chamber";
            }
        }

        internal static void ReportProblem(string message, Exception ex)
        {
            // Five lines are enough to show a cause in the log without ever spamming it; the rest
            // of the work is kept regardless, because every problem here is per-object.
            if (_problemCount >= 5)
            {
                return;
            }

            // Counted before the logger check, so a missing logger still uses up one of the five
            // slots.
            _problemCount++;
            if (AddChamberTriggerToEveryGun.Logger != null)
            {
                AddChamberTriggerToEveryGun.Logger.LogWarning(message + ": " + ex);
            }
        }

        private static void Log(string message)
        {
            // All info messages go through the main plugin's LogInfo.
            AddChamberTriggerToEveryGun.LogInfo(message);
        }
    }
}
