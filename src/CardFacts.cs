using System;
using System.Collections.Generic;
using System.Globalization;

namespace Seamless
{
    // Figures for a destination card, kept apart from CardContent so that a new fact is a
    // handful of lines. A blank or unknown value is dropped, never printed.
    internal static class CardFacts
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Funds and reputation in career, science outside sandbox, plus a count of the
        // flights in progress.
        public static List<string> Save(Game g)
        {
            var facts = new List<string>();
            try
            {
                // NaN marks a figure whose scenario or value is absent, and such a figure is left
                // out.
                double funds = double.NaN, sci = double.NaN, rep = double.NaN;
                if (g.scenarios != null)
                    foreach (ProtoScenarioModule sm in g.scenarios)
                    {
                        if (sm == null) continue;
                        if (sm.moduleName == "Funding") funds = Value(sm, "funds");
                        else if (sm.moduleName == "ResearchAndDevelopment") sci = Value(sm, "sci");
                        else if (sm.moduleName == "Reputation") rep = Value(sm, "rep");
                    }
                var bits = new List<string>();
                // Science shows in every mode but sandbox; funds and reputation show only in
                // career.
                if (g.Mode == Game.Modes.CAREER && !double.IsNaN(funds)) bits.Add(funds.ToString("N0", Inv) + " funds");
                if (g.Mode != Game.Modes.SANDBOX && !double.IsNaN(sci)) bits.Add(sci.ToString("N0", Inv) + " science");
                if (g.Mode == Game.Modes.CAREER && !double.IsNaN(rep)) bits.Add(rep.ToString("N0", Inv) + " reputation");
                if (bits.Count > 0) facts.Add(string.Join("   ·   ", bits.ToArray()));
            }
            catch { }
            // A separate try, so a failure in the save figures still leaves the flight count.
            try
            {
                int n = 0;
                if (g.flightState != null && g.flightState.protoVessels != null)
                    foreach (ProtoVessel pv in g.flightState.protoVessels)
                        if (pv != null && IsFlight(pv.vesselType.ToString())) n++;
                if (n > 0) facts.Add(n.ToString("N0", Inv) + (n == 1 ? " flight in progress" : " flights in progress"));
            }
            catch { }
            return facts;
        }

        private static double Value(ProtoScenarioModule m, string key)
        {
            try
            {
                ConfigNode d = m.GetData();
                string raw = d != null ? d.GetValue(key) : null;
                double v;
                // Parsed with the invariant culture, independent of the player's locale.
                if (raw != null && double.TryParse(raw, NumberStyles.Float, Inv, out v)) return v;
            }
            catch { }
            return double.NaN;
        }

        private static bool IsFlight(string type)
        {
            switch (type)
            {
                case "Debris": case "SpaceObject": case "DroppedPart": case "Unknown":
                case "Flag": case "DeployedScienceController": case "DeployedSciencePart":
                case "DeployedGroundPart": return false;
                default: return true;
            }
        }

        // When the vessel next does something, as a length of time and what it is: the
        // earliest of its manoeuvre nodes, the next change of sphere of influence on its
        // path, and the alarms set against the craft. Returns null when there is nothing
        // to report.
        public static string NextEvent(Vessel v)
        {
            if (v == null) return null;
            double now = Planetarium.GetUniversalTime();
            double best = double.MaxValue;
            string what = null;
            Action<double, string> offer = (ut, label) =>
            {
                // Keeps the earliest strictly future time. A tie keeps the first offer, and an
                // empty label is ignored.
                if (ut > now && ut < best && !string.IsNullOrEmpty(label)) { best = ut; what = label; }
            };
            // Nodes live in the live plan once loaded and in the flight plan while not.
            try
            {
                if (v.loaded && v.patchedConicSolver != null && v.patchedConicSolver.maneuverNodes != null)
                {
                    foreach (ManeuverNode nd in v.patchedConicSolver.maneuverNodes)
                        if (nd != null) offer(nd.UT, "the next maneuver");
                }
                else
                {
                    ConfigNode fp = v.flightPlanNode;
                    // The vessel's plan is used unless it holds no MANEUVER; in that case the
                    // proto-vessel's plan is used.
                    if ((fp == null || !fp.HasNode("MANEUVER")) && v.protoVessel != null) fp = v.protoVessel.flightPlan;
                    if (fp != null)
                        foreach (ConfigNode nd in fp.GetNodes("MANEUVER"))
                        {
                            double ut;
                            // A node with an unparsable time is skipped.
                            if (double.TryParse(nd.GetValue("UT"), NumberStyles.Float, Inv, out ut)) offer(ut, "the next maneuver");
                        }
                }
            }
            catch { }
            // Arrival at another body, or leaving the current one, on the current path.
            if (v.situation == Vessel.Situations.SUB_ORBITAL || v.situation == Vessel.Situations.ORBITING
                || v.situation == Vessel.Situations.ESCAPING)
            {
                try
                {
                    Orbit o = v.orbit;
                    // Loaded vessels walk the live patch chain; others estimate leaving the
                    // sphere of influence from the orbit alone.
                    bool walked = false;
                    // Walked only when the current patch covers now, allowing a start up to a
                    // second ahead.
                    if (v.loaded && v.patchedConicSolver != null && o != null && o.StartUT <= now + 1.0 && o.EndUT > now)
                    {
                        walked = true;
                        // At most six patches are followed.
                        for (int i = 0; i < 6 && o != null; i++, o = o.nextPatch)
                        {
                            if (double.IsNaN(o.EndUT) || double.IsInfinity(o.EndUT) ||
                                o.nextPatch == null || o.nextPatch.referenceBody == null || o.referenceBody == null) break;
                            if (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER)
                            {
                                offer(o.EndUT, ArrivalText.BodyName(o.nextPatch.referenceBody) + " arrival");
                                break;
                            }
                            // Any other transition, such as a final patch, ends the walk without
                            // an event.
                            if (o.patchEndTransition != Orbit.PatchTransitionType.ESCAPE) break;
                            // Leaving one's own sphere is offered from the first patch only;
                            // later escapes are passed on the way to an arrival.
                            if (i == 0) offer(o.EndUT, "leaving " + ArrivalText.BodyName(o.referenceBody));
                        }
                    }
                    o = v.orbit;
                    if (!walked && o != null && o.referenceBody != null)
                    {
                        if (o.eccentricity >= 1.0 || o.ApR > o.referenceBody.sphereOfInfluence)
                        {
                            // Skips a sphere of influence of 1e15 m or more.
                            if (o.referenceBody.sphereOfInfluence < 1e15)
                            {
                                double ta = o.TrueAnomalyAtRadius(o.referenceBody.sphereOfInfluence);
                                // The period is passed only when positive and finite; otherwise 0
                                // is passed, as for an open orbit.
                                double ut = o.GetUTforTrueAnomaly(ta, o.period > 0 && !double.IsInfinity(o.period) ? o.period : 0);
                                if (!double.IsNaN(ut) && !double.IsInfinity(ut)) offer(ut, "leaving " + ArrivalText.BodyName(o.referenceBody));
                            }
                        }
                    }
                }
                catch { }
            }
            try
            {
                AlarmClockScenario ac = AlarmClockScenario.Instance;
                if (ac != null && ac.alarms != null)
                    foreach (AlarmTypeBase a in ac.alarms.Values)
                        if (a != null && a.vesselId != 0 && a.vesselId == v.persistentId)
                            offer(a.ut, string.IsNullOrEmpty(a.title) ? "an alarm" : "the \"" + a.title + "\" alarm");
            }
            catch { }
            if (what == null) return null;
            return Duration(best - now) + " to " + what;
        }

        // A length of time in at most two units, using the game's own notion of a day.
        // From a hundred days on, the hours are left out.
        public static string Duration(double s)
        {
            double day = 21600.0;
            try { day = KSPUtil.dateTimeFormatter.Day; } catch { }
            // Under a minute, the time is rounded and shown as at least one second.
            if (s < 60) { int sec = Math.Max(1, (int)Math.Round(s)); return sec + (sec == 1 ? " second" : " seconds"); }
            long days = (long)Math.Floor(s / day);
            s -= days * day;
            long hours = (long)Math.Floor(s / 3600.0);
            long minutes = (long)Math.Floor((s - hours * 3600.0) / 60.0);
            // With a 21,600 s day, 150,000 s is 6 days 5 hours. Minutes are dropped once days
            // show.
            if (days > 0) return Unit(days, "day") + (hours > 0 && days < 100 ? " " + Unit(hours, "hour") : "");
            if (hours > 0) return Unit(hours, "hour") + (minutes > 0 ? " " + Unit(minutes, "minute") : "");
            return Unit(minutes, "minute");
        }

        private static string Unit(long n, string u) { return n.ToString("N0", Inv) + " " + u + (n == 1 ? "" : "s"); }

        // Radius, surface gravity, atmosphere, day length and the number of moons or
        // planets, straight from the body.
        public static List<string> Planet(CelestialBody b)
        {
            var facts = new List<string>();
            if (b == null) return facts;
            try
            {
                facts.Add("Radius " + ArrivalText.Dist(b.Radius) + "   ·   Gravity " + b.GeeASL.ToString("0.00", Inv) + " g");
                if (b.atmosphere)
                {
                    // Sea-level pressure is in kPa, and 101.325 kPa is one atmosphere. From 10 atm
                    // there are no decimals, from 0.1 up to two, below that up to three.
                    double atm = b.atmospherePressureSeaLevel / 101.325;
                    string a = atm >= 10 ? atm.ToString("N0", Inv) : atm >= 0.1 ? atm.ToString("0.0#", Inv) : atm.ToString("0.###", Inv);
                    facts.Add("Atmosphere " + a + " atm, " + ArrivalText.Dist(b.atmosphereDepth) + " high" + (b.atmosphereContainsOxygen ? ", oxygen" : ""));
                }
                else if (!b.isStar) facts.Add("No atmosphere");
                var bits = new List<string>();
                if (!b.isStar)
                {
                    // A tidally locked body shows that instead of a day length. A body that does
                    // not rotate shows neither.
                    if (b.tidallyLocked) bits.Add("Tidally locked");
                    else if (b.rotates && b.solarDayLength > 0 && !double.IsInfinity(b.solarDayLength)) bits.Add("Day " + Duration(b.solarDayLength));
                }
                int moons = b.orbitingBodies != null ? b.orbitingBodies.Count : 0;
                // A star's children are counted as planets, any other body's as moons.
                if (moons > 0) bits.Add(moons + (b.isStar ? (moons == 1 ? " planet" : " planets") : (moons == 1 ? " moon" : " moons")));
                if (bits.Count > 0) facts.Add(string.Join("   ·   ", bits.ToArray()));
            }
            catch { }
            return facts;
        }
    }
}
