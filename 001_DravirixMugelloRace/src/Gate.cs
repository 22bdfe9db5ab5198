/*
 * Plain per-gate data holder: a transform, label, previous-state fields, an 8-unit half-width
 * default, and an armed flag starting true.
 */
using UnityEngine;

namespace Dravirix.MugelloRace
{
    /// <summary>One timing gate.</summary>
    public class Gate
    {
        public Transform T;
        public string Label;
        public bool WasInside;
        public float PrevFwd;
        public bool HasFwd;

        public float HalfWidth = 8f;
        public bool Armed = true;
    }
}
