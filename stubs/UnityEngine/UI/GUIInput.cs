// Stand-in-only player input for Unity's immediate-mode GUI (no Unity counterpart): presses and
// typed texts wait for the next frame's OnGUI pass, apply during it, then clear; labels drawn are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUIInput
    {
        static readonly object sync = new object();
        static List<string> pressing = new List<string>(), pressed = new List<string>();
        static Queue<string> typing = new Queue<string>(), typed = new Queue<string>();
        static List<string> drawing = new List<string>();

        /// <summary>The label texts drawn in the last OnGUI pass, in order.</summary>
        public static IReadOnlyList<string> labels { get; private set; } = new List<string>();

        static GUIInput()
        {
            EngineLoop.beginGUI += BeginPass;
            EngineLoop.endGUI += EndPass;
        }

        /// <summary>The first button drawn with this label in the next OnGUI pass returns true.</summary>
        public static void Press(string label) { lock (sync) pressing.Add(label); }

        /// <summary>The next TextField/TextArea drawn in the next OnGUI pass returns this text (one text per field, in order).</summary>
        public static void Type(string text) { lock (sync) typing.Enqueue(text); }

        static void BeginPass()
        {
            lock (sync)
            {
                (pressed, pressing) = (pressing, pressed);
                (typed, typing) = (typing, typed);
            }
        }

        static void EndPass()
        {
            foreach (var label in pressed) Debug.LogWarning("GUI press: no button '" + label + "' was drawn");
            pressed.Clear();
            typed.Clear();
            labels = drawing;
            drawing = new List<string>();
        }

        internal static bool Pressed(string label) { return pressed.Remove(label); }
        internal static string Typed(string text) { return typed.Count > 0 ? typed.Dequeue() : text; }
        internal static void Shown(string text) { drawing.Add(text); }
    }
}
