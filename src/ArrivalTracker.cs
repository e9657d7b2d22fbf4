using System;
using System.Collections.Generic;

namespace Seamless
{
    // The bodies a vessel has arrived at, kept with the vessel's own save data. It records
    // what Seamless has seen standing in the arrival state (captured, landed or splashed
    // down), stored on the vessel so a destination revisited later is not read as new again.
    public class ArrivalTracker : VesselModule
    {
        private readonly HashSet<string> visited = new HashSet<string>();
        private bool seeded;

        public bool HasVisited(CelestialBody b)
        {
            // Keyed by the body's internal name, not the display name.
            return b != null && visited.Contains(b.bodyName);
        }

        public void MarkVisited(CelestialBody b)
        {
            if (b != null) visited.Add(b.bodyName);
            // Marking also sets seeded, so a later EnsureSeeded adds nothing.
            seeded = true;
        }

        // A vessel loaded while already settled at a body counts as arriving there, but
        // only once: flying off again must not be undone by the next load.
        public void EnsureSeeded()
        {
            if (seeded || vessel == null || vessel.mainBody == null) return;
            seeded = true;
            // Prelaunch counts, so a craft on the pad is logged at its launch body.
            if (vessel.LandedOrSplashed || vessel.situation == Vessel.Situations.PRELAUNCH
                || Arrival.IsCaptured(vessel.orbit, vessel.mainBody))
                visited.Add(vessel.mainBody.bodyName);
        }

        protected override void OnLoad(ConfigNode node)
        {
            visited.Clear();
            string list = node.GetValue("visited");
            if (!string.IsNullOrEmpty(list))
                foreach (string item in list.Split(';'))
                    if (item.Length > 0) visited.Add(item);
            string sd = node.GetValue("seeded");
            // A missing or unparsable value reads as false, so seeding runs once on the next
            // EnsureSeeded.
            seeded = sd != null && Boolean.TryParse(sd, out bool ok) && ok;
        }

        protected override void OnSave(ConfigNode node)
        {
            node.SetValue("visited", string.Join(";", visited), true);
            node.SetValue("seeded", seeded.ToString(), true);
        }
    }
}
