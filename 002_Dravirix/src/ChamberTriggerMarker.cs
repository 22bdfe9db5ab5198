/*
 * Plain data component holding a chamber collider's original center, box size, radius, height,
 * capsule direction, trigger and enabled flags, tag, chambering flag and round type, plus a driver
 * collider, a visual object and state flags. It has no behaviour of its own; ChamberTrigger code
 * is expected to read and write these fields.
 */
using UnityEngine;
using FistVR;

namespace Dravirix
{
    public sealed class ChamberTriggerMarker : MonoBehaviour
    {
        public Collider Driver;
        public bool Managed;
        public bool Adopted;
        public bool HasVanillaCollider;
        public Collider VanillaCollider;
        public bool OriginalsSaved;
        public Vector3 OriginalCenter;
        public Vector3 OriginalBoxSize;
        public float OriginalRadius;
        public float OriginalHeight;
        public int OriginalCapsuleDirection;
        public bool OriginalIsTrigger;
        public bool OriginalEnabled;
        public bool OriginalManuallyChamberable;
        public string OriginalTag;
        public bool RoundTypeSaved;
        public FireArmRoundType OriginalRoundType;
        public GameObject Visual;
        /// <summary>
        /// Starts at -1, a value no visual primitive has been recorded with yet.
        /// </summary>
        public int VisualPrimitive = -1;
    }
}
