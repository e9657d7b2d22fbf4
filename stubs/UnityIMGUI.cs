/*
 * Stand-in for Unity's immediate-mode GUI pass, written for this plug-in: each frame a layout
 * and a repaint event are begun through GUIUtility.BeginGUI and handed to every OnGUI.
 */
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public static class GUIUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BeginGUI() { }

        // The frame's GUI pass: OnGUI sees each event unless it was set to Ignore.
        internal static void Pass(System.Collections.Generic.IEnumerable<MonoBehaviour> running)
        {
            foreach (EventType t in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = t };
                BeginGUI();
                if (Event.current.type == EventType.Ignore) continue;
                foreach (MonoBehaviour mb in running) EngineLoop.Send(mb, "OnGUI");
            }
            Event.current = null;
        }
    }
}
