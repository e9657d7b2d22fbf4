/*
 * Writes info and warning messages to the Unity log, each prefixed with a fixed bracketed tag.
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
