/*
 * Resizes the trigger colliders of each FVRFireArmReloadTriggerWell from the sizes they had when
 * first seen, and can draw a translucent shape over each well. ProcessRoot and ApplyToAllWells
 * find wells and pass each one to Process. Process merges the .cfg multipliers with any override
 * for the gun's ItemID, records originals on a WellScaleMarker attached to the well, rewrites the
 * colliders through Resize and then calls SyncVisual. The marker holds the state shared between
 * calls: the originals, whether the well was last managed, and the debug shape it owns. Each debug
 * shape carries a WellDebugVisual that copies its collider's pose and size every frame and
 * destroys itself once that collider is gone.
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
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Dravirix
{
    // What the game shipped, per collider, so a change of setting rewrites every well from the same base
    // instead of compounding.
    public sealed class WellColliderState
    {
        /// <summary>
        /// Becomes null once Unity destroys the collider; Resize and Primary skip such entries.
        /// </summary>
        public Collider Col;
        /// <summary>
        /// Only box colliders fill this; capsules and spheres use the radius and height fields
        /// instead.
        /// </summary>
        public Vector3 OriginalSize;
        public float OriginalRadius;
        public float OriginalHeight;
        /// <summary>
        /// Remember sets at most one of these three flags; a collider of any other type gets none,
        /// and Resize leaves it unchanged.
        /// </summary>
        public bool IsCapsule;
        public bool IsSphere;
        public bool IsBox;
    }

    /// <summary>
    /// Added to the well's GameObject on its first Process and found again with GetComponent, so
    /// the originals survive later passes.
    /// </summary>
    public sealed class WellScaleMarker : MonoBehaviour
    {
        /// <summary>
        /// Grows when a collider not yet known appears; entries are never removed here.
        /// </summary>
        public readonly List<WellColliderState> States = new List<WellColliderState>();
        /// <summary>
        /// The PrimitiveType of Visual, stored as an int; -1 means there is no shape.
        /// </summary>
        public int VisualPrimitive = -1;
        /// <summary>
        /// Whether the last Process scaled this well, so a well that is later switched off can be
        /// put back at scale 1.
        /// </summary>
        public bool Managed;
        public GameObject Visual;

        /// <summary>
        /// Returns the first collider that still exists, which is the one the debug shape follows;
        /// null if all are destroyed or the list is empty.
        /// </summary>
        public Collider Primary()
        {
            for (int i = 0; i < States.Count; i++)
            {
                if (States[i].Col != null) return States[i].Col;
            }
            return null;
        }

        /// <summary>
        /// Uses Unity's == on colliders, so a destroyed entry matches no live collider.
        /// </summary>
        public bool Knows(Collider collider)
        {
            for (int i = 0; i < States.Count; i++)
            {
                if (States[i].Col == collider) return true;
            }
            return false;
        }
    }

    // Follows one well's collider every frame and takes its shape, so the debug view shows the zone the game
    // really uses. Goes away on its own once the collider is gone.
    public sealed class WellDebugVisual : MonoBehaviour
    {
        public Collider Target;

        /// <summary>
        /// Runs after Update, so the shape picks up any move of the well made during that frame.
        /// </summary>
        private void LateUpdate()
        {
            var target = Target;
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }

            // The shape has no parent, so its localScale is its world scale; every size below is
            // therefore multiplied by the collider's lossy scale.
            var source = target.transform;
            var lossy = source.lossyScale;
            Vector3 center;
            Vector3 size;
            Quaternion rotation;

            var capsule = target as CapsuleCollider;
            var box = target as BoxCollider;
            var sphere = target as SphereCollider;
            if (capsule != null)
            {
                int axis = capsule.direction;
                float along = Component(lossy, axis);
                // The radius is stretched by the larger of the two cross axes. Example: direction
                // 1 (Y), lossy (1, 2, 3), radius 0.05, height 0.4 gives along 2, across max(3, 1)
                // = 3, diameter 0.3, height 0.8, size (0.3, 0.4, 0.3).
                float across = Mathf.Max(Mathf.Abs(Component(lossy, (axis + 1) % 3)), Mathf.Abs(Component(lossy, (axis + 2) % 3)));
                float diameter = capsule.radius * 2f * across;
                float height = capsule.height * along;
                center = capsule.center;
                // The capsule primitive is two units tall, hence the half height.
                size = new Vector3(diameter, height * 0.5f, diameter);
                // CapsuleRotation first tilts the Y-aligned primitive onto the collider's axis,
                // then the source rotation is applied.
                rotation = source.rotation * CapsuleRotation(axis);
            }
            else if (box != null)
            {
                center = box.center;
                size = new Vector3(box.size.x * lossy.x, box.size.y * lossy.y, box.size.z * lossy.z);
                rotation = source.rotation;
            }
            else if (sphere != null)
            {
                // A sphere collider grows with its largest absolute scale axis, so the shape does
                // the same.
                float largest = Mathf.Max(Mathf.Abs(lossy.x), Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                float diameter = sphere.radius * 2f * largest;
                center = sphere.center;
                size = new Vector3(diameter, diameter, diameter);
                rotation = source.rotation;
            }
            else
            {
                // Any other collider is shown by its world bounds.
                var bounds = target.bounds;
                transform.position = bounds.center;
                transform.rotation = source.rotation;
                transform.localScale = Fit(bounds.size);
                return;
            }

            // center is in the collider's local space; TransformPoint turns it into a world
            // position.
            transform.position = source.TransformPoint(center);
            transform.rotation = rotation;
            transform.localScale = Fit(size);
        }

        private static float Component(Vector3 v, int index)
        {
            if (index == 0) return v.x;
            if (index == 1) return v.y;
            return v.z;
        }

        /// <summary>
        /// direction 0 is X, 1 is Y and 2 is Z; X needs a 90° turn about Z and Z a 90° turn about
        /// X, while Y and any other value keep identity.
        /// </summary>
        private static Quaternion CapsuleRotation(int direction)
        {
            if (direction == 0) return Quaternion.Euler(0f, 0f, 90f);
            if (direction == 2) return Quaternion.Euler(90f, 0f, 0f);
            return Quaternion.identity;
        }

        // A zero or mirrored axis would make the shape vanish or turn inside out.
        private static Vector3 Fit(Vector3 scale)
        {
            // Example: (-0.2, 0, 0.5) becomes (0.2, 0.001, 0.5).
            scale.x = Mathf.Max(Mathf.Abs(scale.x), 0.001f);
            scale.y = Mathf.Max(Mathf.Abs(scale.y), 0.001f);
            scale.z = Mathf.Max(Mathf.Abs(scale.z), 0.001f);
            return scale;
        }
    }

    // Sizes every reload well's trigger colliders from what the game shipped: the .cfg multipliers,
    // with the gun's JSON entry on top. A change of setting rewrites each well from its originals.
    internal static class WellScaler
    {
        private const string VisualName = "Dravirix_ReloadWellVisual";
        /// <summary>
        /// Lets verbose mode log each weapon key only once per session.
        /// </summary>
        private static readonly HashSet<string> SeenKeys = new HashSet<string>();
        /// <summary>
        /// Created once and shared by every debug shape.
        /// </summary>
        private static Material _debugMaterial;
        /// <summary>
        /// Counts warnings from ReportProblem; it is never reset, so at most five are logged per
        /// session.
        /// </summary>
        private static int _problemCount;

        // Every well under the root, inactive ones too.
        internal static void ProcessRoot(GameObject root, string source)
        {
            if (root == null) return;
            // The true argument includes inactive children, so wells that are switched off still
            // get sized.
            var wells = root.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true);
            if (wells.Length == 0 && ReloadTriggerWellEnlarger.Cfg.Verbose)
            {
                ReloadTriggerWellEnlarger.LogInfo(source + ": " + root.name + " holds no reload well.");
            }
            for (int i = 0; i < wells.Length; i++)
            {
                Process(wells[i]);
            }
        }

        // Every well in a loaded scene.
        internal static void ApplyToAllWells()
        {
            try
            {
                // FindObjectsOfTypeAll also returns prefabs and assets; the valid-scene check
                // limits the pass to objects loaded in a scene.
                var wells = Resources.FindObjectsOfTypeAll<FVRFireArmReloadTriggerWell>();
                for (int i = 0; i < wells.Length; i++)
                {
                    if (wells[i] != null && wells[i].gameObject.scene.IsValid()) Process(wells[i]);
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole pass, so the wells after the failing one are not
                // processed in it.
                ReportProblem("Updating every reload well failed", e);
            }
        }

        private static void Process(FVRFireArmReloadTriggerWell well)
        {
            var cfg = ReloadTriggerWellEnlarger.Cfg;
            string key = WeaponKey(well);
            if (cfg.Verbose && !string.IsNullOrEmpty(key) && SeenKeys.Add(key))
            {
                ReloadTriggerWellEnlarger.LogInfo("weapon key seen: " + key);
            }

            // Starts from the .cfg values. The gun's entry may replace multipliers or switch
            // management off, but never switches it on when the .cfg has it off.
            bool managed = cfg.Enabled;
            float x = cfg.ScaleX, y = cfg.ScaleY, z = cfg.ScaleZ;
            ReloadTriggerWellEnlarger.WeaponSettings entry;
            if (!string.IsNullOrEmpty(key) && ReloadTriggerWellEnlarger.WeaponOverrides.TryGetValue(key, out entry))
            {
                if (entry.Enabled == false) managed = false;
                // Each axis set in the entry goes through Safe with the .cfg value as its second
                // argument; axes the entry leaves empty keep the .cfg value.
                if (entry.ScaleXMultiplyAmount.HasValue) x = ReloadTriggerWellEnlarger.Safe(entry.ScaleXMultiplyAmount.Value, x);
                if (entry.ScaleYMultiplyAmount.HasValue) y = ReloadTriggerWellEnlarger.Safe(entry.ScaleYMultiplyAmount.Value, y);
                if (entry.ScaleZMultiplyAmount.HasValue) z = ReloadTriggerWellEnlarger.Safe(entry.ScaleZMultiplyAmount.Value, z);
            }

            var marker = well.GetComponent<WellScaleMarker>();
            if (marker == null) marker = well.gameObject.AddComponent<WellScaleMarker>();
            // Only colliders on the well's own GameObject are scaled, not those on its children.
            var colliders = well.GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                // Remember runs once per collider, so the originals are the sizes at first sight
                // and repeated passes never compound.
                if (!marker.Knows(colliders[i])) marker.States.Add(Remember(colliders[i]));
            }

            // An unmanaged well that was taken over is written back at scale 1, its originals.
            if (managed || marker.Managed)
            {
                for (int i = 0; i < marker.States.Count; i++)
                {
                    if (managed) Resize(marker.States[i], x, y, z);
                    else Resize(marker.States[i], 1f, 1f, 1f);
                }
            }
            // Recorded after resizing, so the next pass knows whether a restore at scale 1 is
            // still due; a well that was never managed keeps whatever the game set.
            marker.Managed = managed;
            // The shape shows only when ShowTriggerColliders is on, and for an unmanaged well only
            // when ShowUnmanagedWells is also on.
            SyncVisual(marker, cfg.ShowTriggerColliders && (managed || cfg.ShowUnmanagedWells), cfg.DebugAlpha);
        }

        // The ItemID of the nearest physical object above the well.
        private static string WeaponKey(FVRFireArmReloadTriggerWell well)
        {
            // GetComponentInParent also checks the well's own GameObject; without an owner or
            // wrapper the key is null and no override applies.
            var owner = well.GetComponentInParent<FVRPhysicalObject>();
            if (owner == null || owner.ObjectWrapper == null) return null;
            return owner.ObjectWrapper.ItemID;
        }

        private static WellColliderState Remember(Collider collider)
        {
            // Reads the collider's sizes as they are now; these become the base for every later
            // Resize.
            var state = new WellColliderState { Col = collider };
            var box = collider as BoxCollider;
            var capsule = collider as CapsuleCollider;
            var sphere = collider as SphereCollider;
            if (box != null)
            {
                state.IsBox = true;
                state.OriginalSize = box.size;
            }
            else if (capsule != null)
            {
                state.IsCapsule = true;
                state.OriginalRadius = capsule.radius;
                state.OriginalHeight = capsule.height;
            }
            else if (sphere != null)
            {
                state.IsSphere = true;
                state.OriginalRadius = sphere.radius;
            }
            return state;
        }

        // Writes the originals times the multipliers, only where a value differs. A capsule's height
        // takes the multiplier of its own axis and its radius the mean of the other two, as
        // WellDebugVisual measures it; a sphere takes the largest.
        private static void Resize(WellColliderState state, float x, float y, float z)
        {
            var col = state.Col;
            if (col == null) return;
            string before = null, after = null;
            if (state.IsBox)
            {
                var box = (BoxCollider)col;
                var size = new Vector3(state.OriginalSize.x * x, state.OriginalSize.y * y, state.OriginalSize.z * z);
                // Exact comparison, so an unchanged size is neither written nor logged. Example:
                // original (0.1, 0.2, 0.3) with multipliers 2, 1, 1 gives (0.2, 0.2, 0.3).
                if (box.size == size) return;
                before = "size " + box.size;
                box.size = size;
                after = "size " + size;
            }
            else if (state.IsCapsule)
            {
                var capsule = (CapsuleCollider)col;
                float along = capsule.direction == 0 ? x : capsule.direction == 1 ? y : z;
                // x + y + z − along is the sum of the two cross multipliers, so half of it is
                // their mean. Example: direction 1 with multipliers 2, 1.5, 3 gives along 1.5,
                // radius × 2.5 and height × 1.5.
                float radius = state.OriginalRadius * (x + y + z - along) * 0.5f;
                float height = state.OriginalHeight * along;
                if (capsule.radius == radius && capsule.height == height) return;
                before = "radius " + capsule.radius + " height " + capsule.height;
                capsule.radius = radius;
                capsule.height = height;
                after = "radius " + radius + " height " + height;
            }
            else if (state.IsSphere)
            {
                var sphere = (SphereCollider)col;
                // Example: multipliers 1, 2, 1.5 give radius × 2.
                float radius = state.OriginalRadius * Mathf.Max(x, Mathf.Max(y, z));
                if (sphere.radius == radius) return;
                before = "radius " + sphere.radius;
                sphere.radius = radius;
                after = "radius " + radius;
            }
            // before stays null for an unchanged collider or an unknown type, so only real changes
            // are logged.
            if (before != null && ReloadTriggerWellEnlarger.Cfg.Verbose)
            {
                ReloadTriggerWellEnlarger.LogInfo("reload well " + col.transform.root.name + "/" + col.name + ": " + before + " -> " + after);
            }
        }

        // One shape a well, at the scene's root so it is drawn while the gun has its well switched off.
        private static void SyncVisual(WellScaleMarker marker, bool show, float alpha)
        {
            // A null at any step (shape switched off, no live collider, or no material) removes
            // the shape and resets the marker.
            Collider target = show ? marker.Primary() : null;
            Material material = target != null ? DebugMaterial(alpha) : null;
            if (material == null)
            {
                if (marker.Visual != null) UnityEngine.Object.Destroy(marker.Visual);
                marker.Visual = null;
                marker.VisualPrimitive = -1;
                return;
            }

            // A box or any other collider type uses a cube; the shape is rebuilt when the type of
            // the followed collider changes.
            int primitive = target is SphereCollider ? (int)PrimitiveType.Sphere
                : target is CapsuleCollider ? (int)PrimitiveType.Capsule : (int)PrimitiveType.Cube;
            if (marker.Visual == null || marker.VisualPrimitive != primitive)
            {
                if (marker.Visual != null) UnityEngine.Object.Destroy(marker.Visual);
                var visual = GameObject.CreatePrimitive((PrimitiveType)primitive);
                visual.name = VisualName;
                // The primitive's own collider is removed so the shape cannot collide with or
                // trigger anything.
                UnityEngine.Object.Destroy(visual.GetComponent<Collider>());
                var rendering = visual.GetComponent<MeshRenderer>();
                rendering.sharedMaterial = material;
                rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendering.receiveShadows = false;
                marker.Visual = visual;
                marker.VisualPrimitive = primitive;
            }
            // An existing shape is reused as is; only its Target is updated.
            var follower = marker.Visual.GetComponent<WellDebugVisual>();
            if (follower == null) follower = marker.Visual.AddComponent<WellDebugVisual>();
            follower.Target = target;
        }

        private static Material DebugMaterial(float alpha)
        {
            if (_debugMaterial == null)
            {
                // Falls back to a second shader; if neither is found, null is returned and
                // SyncVisual shows nothing.
                Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                if (shader == null) return null;
                _debugMaterial = new Material(shader);
                _debugMaterial.name = "Dravirix_ReloadWellDebug";
                // 3000 is Unity's Transparent queue, so the shape draws after opaque geometry.
                _debugMaterial.renderQueue = 3000;
            }
            // Set on every call; because the material is shared, a new DebugAlpha recolours every
            // shape at once.
            _debugMaterial.color = new Color(1f, 0.55f, 0.1f, alpha);
            return _debugMaterial;
        }

        // A few lines are enough to show a cause; every problem here is per-object.
        internal static void ReportProblem(string message, Exception ex)
        {
            if (_problemCount >= 5) return;
            _problemCount++;
            // Concatenating the exception writes its ToString, which includes the stack trace.
            if (ReloadTriggerWellEnlarger.Logger != null) ReloadTriggerWellEnlarger.Logger.LogWarning(message + ": " + ex);
        }
    }
}
