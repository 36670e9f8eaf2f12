// Stand-in for the Lean Touch plug-in's camera zoom (Lean.Touch.LeanCameraZoom): the settings that the game's
// scripts set on the main camera; no finger gestures are read here.
using UnityEngine;

namespace Lean.Touch
{
    public class LeanCameraZoom : MonoBehaviour
    {
        public float Zoom;
        public float ZoomMax;
    }
}
