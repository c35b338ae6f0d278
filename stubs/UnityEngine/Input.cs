// Stand-in for the Unity engine (UnityEngine): time, screen, input, cursor, ground-plane physics and a pinhole camera.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Frame clock, advanced by EngineHost.Step.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    /// <summary>One-frame key presses and mouse click fed by EngineHost.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static bool click;

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        /// <summary>
        /// Only button 0 can report a press in this stub. Unity also reports presses of the right
        /// and middle buttons (1 and 2).
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && click;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden in this stub. Unity starts with it unlocked (None)
        /// and visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class GUIUtility
    {
        /// <summary>Plain in-process clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// <summary>Colliders: the ground plane y = 0, and each Collider as a point; masks and trigger options are ignored.</summary>
    public static class Physics
    {
        static readonly Collider ground = new Collider();

        /// <summary>Rays see the ground plane only: a point collider is never struck.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            float len = direction.magnitude;
            if (origin.y < 0f || len == 0f) return false;
            if (origin.y == 0f) return true;
            float dy = direction.y / len;
            return dy < 0f && origin.y / -dy <= maxDistance;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<Collider>();
            if (position.y - radius <= 0f) hits.Add(ground);
            foreach (Component c in EngineHost.components)
            {
                if (c is Collider col && !col.destroyed && col.gameObject.activeInHierarchy && Vector3.Distance(col.transform.position, position) <= radius) hits.Add(col);
            }
            return hits.ToArray();
        }
    }

    /// <summary>Pinhole camera looking along +z from its transform position, no rotation.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled Camera on an active object.</summary>
        public static Camera main
        {
            // No tag is checked here. Unity returns the first enabled camera tagged MainCamera, or
            // null if none is tagged. This stub returns any enabled camera on an active object.
            get
            {
                foreach (Component c in EngineHost.components)
                {
                    if (c is Camera cam && !cam.destroyed && cam.enabled && cam.gameObject.activeInHierarchy) return cam;
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = Screen.width * 0.5f, y = Screen.height * 0.5f;
            if (d.z != 0f)
            {
                x += d.x * f / d.z;
                y += d.y * f / d.z;
            }
            return new Vector3(x, y, d.z);
        }
    }
}
