/*
 * Provides the scaffolding the tests share. An instance makes an empty temp game folder, points
 * KSPUtil.ApplicationRootPath at it, clears GameDatabase.Instance and collects each logged message
 * until Dispose unhooks the handler and deletes the folder. The static helpers copy the example
 * game, either starting an in-process host on the copy or returning its path for a separate
 * process, and build bodies and vessels for tests that need no game. These set process-wide
 * statics, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Seamless.Tests
{
    // A game folder in the temp directory and a log catcher, for tests that run without the host.
    internal sealed class TestWorld : IDisposable
    {
        public readonly string Root;
        public readonly List<string> Log = new List<string>();

        public TestWorld()
        {
            // A new GUID for each world keeps runs in separate folders, and the root ends with a
            // directory separator.
            Root = Path.Combine(Path.GetTempPath(), "seamless-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(Root, "GameData", "Seamless"));
            KSPUtil.ApplicationRootPath = Root;
            GameDatabase.Instance = null;
            // The handler stays on Application's static event until Dispose removes it, so every
            // message logged meanwhile lands in Log.
            Application.logMessageReceived += OnLog;
        }

        private void OnLog(string m, string stack, LogType t) { Log.Add(m); }

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
            File.WriteAllText(Path.Combine(Root, relative), text);
        }

        // A copy of the example's game folder, its save focused on one of its vessels, started
        // by the example's host.
        public static Seamless.Example.Host Game(int activeVessel, string settings = null)
        {
            string root = CopyGame(activeVessel, settings);
            // A new game folder is a new game process: the plug-in's per-process caches start empty.
            const BindingFlags stat = BindingFlags.NonPublic | BindingFlags.Static;
            // Clears the cached load-time history and the Fonts failed flag, so nothing from an
            // earlier host carries over.
            typeof(LoadTimes).GetField("data", stat).SetValue(null, null);
            typeof(Fonts).GetField("failed", stat).SetValue(null, false);
            var host = new Seamless.Example.Host(root);
            host.Start();
            return host;
        }

        public static string CopyGame(int activeVessel, string settings = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "seamless-game-" + Guid.NewGuid().ToString("N"));
            // The path goes four levels up from the folder of the test binaries, then into
            // example/game.
            string from = Path.Combine(AppContext.BaseDirectory, "../../../../example/game");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(root, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            string sfs = Path.Combine(root, "saves/default/persistent.sfs");
            // Only the exact text "activeVessel = 0" is replaced, so focus index 0 leaves the save
            // as copied.
            File.WriteAllText(sfs, File.ReadAllText(sfs).Replace("activeVessel = 0", "activeVessel = " + activeVessel));
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "GameData/Seamless"));
                // The given text goes inside a SEAMLESS node, for example "previewKey = P".
                File.WriteAllText(Path.Combine(root, "GameData/Seamless/settings.cfg"), "SEAMLESS\n{\n" + settings + "\n}\n");
            }
            return root;
        }

        public static CelestialBody Body(string name, double radius, double mu, CelestialBody parent, double sma)
        {
            var b = new GameObject(name).AddComponent<CelestialBody>();
            b.bodyName = name; b.displayName = name + "^N"; b.Radius = radius; b.gravParameter = mu;
            // GeeASL is in units of 9.81 m/s²: for Kerbin, 3.5316e12 / (6e5)² / 9.81 = 1.0.
            b.GeeASL = mu / (radius * radius) / 9.81;
            b.isStar = parent == null;
            if (parent != null)
            {
                b.referenceBody = parent;
                b.orbit = new Orbit(0, 0, sma, 0, 0, 0, 0, parent);
                // The sphere of influence is sma·(mu/parentMu)^0.4; for the Mun, 1.2e7 · 0.2025 ≈
                // 2.43e6 m.
                b.sphereOfInfluence = sma * Math.Pow(mu / parent.gravParameter, 0.4);
                // Registering with the parent is what makes the child count as one of its moons.
                parent.orbitingBodies.Add(b);
            }
            return b;
        }

        public static Vessel Vessel(string name, Orbit orbit, Vessel.Situations situation)
        {
            var go = new GameObject(name);
            // Only the name, the situation and an orbit driver holding the orbit are set, and
            // tests that need more set it themselves.
            var v = go.AddComponent<Vessel>();
            v.vesselName = name; v.situation = situation;
            v.orbitDriver = go.AddComponent<OrbitDriver>();
            v.orbitDriver.orbit = orbit;
            return v;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            // A failed delete is ignored, which leaves that folder in the temp directory.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
