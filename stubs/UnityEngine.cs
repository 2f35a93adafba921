// Stand-in for the Unity engine: only the members that the plug-in and the start use. The host
// sets the held keys and advances the time each frame; GUI draws to the console.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new();

        protected Object() => live.Add(this);

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public class Transform
    {
    }

    public class Component : Object
    {
        public Transform transform { get; } = new();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Canvas : Component
    {
    }

    public enum KeyCode
    {
        T,
        LeftShift,
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = new();
        private static HashSet<KeyCode> previous = new();

        /// <summary>Called by the host at the start of each frame with the keys held in it.</summary>
        public static void SetKeys(IEnumerable<KeyCode> keys)
        {
            previous = held;
            held = new HashSet<KeyCode>(keys);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
    }

    public static class Time
    {
        public static float unscaledTime;
    }

    public readonly struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class GUI
    {
        public static void Box(Rect position, string text) => Console.WriteLine("[GUI] " + text);
    }
}
