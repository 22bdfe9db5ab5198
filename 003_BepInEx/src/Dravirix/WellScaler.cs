using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using FistVR;
using HarmonyLib;
using Newtonsoft.Json;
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
        public Collider Col;
        public Vector3 OriginalSize;
        public float OriginalRadius;
        public float OriginalHeight;
        public bool IsCapsule;
        public bool IsSphere;
        public bool IsBox;
    }

    public sealed class WellScaleMarker : MonoBehaviour
    {
        public readonly List<WellColliderState> States = new List<WellColliderState>();
        public int VisualPrimitive = -1;
        public bool Managed;
        public GameObject Visual;

        public Collider Primary()
        {
            for (int i = 0; i < States.Count; i++)
            {
                if (States[i].Col != null) return States[i].Col;
            }
            return null;
        }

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

        private void LateUpdate()
        {
            var target = Target;
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }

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
                float across = (Component(lossy, 0) + Component(lossy, 1) + Component(lossy, 2) - along) * 0.5f;
                float diameter = capsule.radius * 2f * across;
                float height = capsule.height * along;
                center = capsule.center;
                // The capsule primitive is two units tall, hence the half height.
                size = new Vector3(diameter, height * 0.5f, diameter);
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

        private static Quaternion CapsuleRotation(int direction)
        {
            if (direction == 0) return Quaternion.Euler(0f, 0f, 90f);
            if (direction == 2) return Quaternion.Euler(90f, 0f, 0f);
            return Quaternion.identity;
        }

        // A zero or mirrored axis would make the shape vanish or turn inside out.
        private static Vector3 Fit(Vector3 scale)
        {
            scale.x = Mathf.Max(Mathf.Abs(scale.x), 0.001f);
            scale.y = Mathf.Max(Mathf.Abs(scale.y), 0.001f);
            scale.z = Mathf.Max(Mathf.Abs(scale.z), 0.001f);
            return scale;
        }
    }
}
