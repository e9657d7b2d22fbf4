/*
 * Sends info and warning messages to the Unity log, each prefixed with "[Seamless]".
 */
using UnityEngine;

namespace Seamless
{
    internal static class Log
    {
        public static void Info(string m) { Debug.Log("[Seamless] " + m); }
        public static void Warn(string m) { Debug.LogWarning("[Seamless] " + m); }
    }
}
