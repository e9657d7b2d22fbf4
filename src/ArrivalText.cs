/*
 * Builds the text of a destination card: the body's localized name as the title, then lines for
 * the orbit class, apoapsis and periapsis, mission time and the body's facts, each optional line
 * switched on by the settings. Numbers use the invariant culture, so separators do not follow the
 * player's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Seamless
{
    internal static class ArrivalText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string BodyName(CelestialBody b)
        {
            string n = b.displayName;
            // If localizing throws, the raw display name is kept; an empty result falls back to
            // the body's internal name.
            try { n = LingoonaGrammarExtensions.LocalizeRemoveGender(n); } catch { }
            if (string.IsNullOrEmpty(n)) n = b.bodyName;
            return n;
        }

        public static string Title(CelestialBody b)
        {
            return BodyName(b);
        }

        public static string Details(Vessel v, CelestialBody b, Settings s)
        {
            var lines = new List<string>();
            string orbit = OrbitClass(v.orbit, b);
            lines.Add(orbit);
            if (s.showApPe)
                lines.Add("Ap " + Dist(v.orbit.ApA) + "   ·   Pe " + Dist(v.orbit.PeA));
            if (s.showMissionTime)
            {
                string mt = MissionTime(v.missionTime);
                if (mt != null) lines.Add(mt);
            }
            if (s.showPlanetFacts) lines.AddRange(CardFacts.Planet(b));
            return string.Join("\n", lines.ToArray());
        }

        public static string OrbitClass(Orbit o, CelestialBody b)
        {
            if (o == null) return "Orbit";
            // Near-circular with a period within 2% of the rotation period; a 21,600 s rotation
            // accepts about 21,168 to 22,032 s.
            if (b.rotates && b.rotationPeriod > 0 && o.eccentricity < 0.05
                && Math.Abs(o.period - b.rotationPeriod) / b.rotationPeriod < 0.02)
                return "Synchronous Orbit";
            // Apoapsis below this altitude is low, periapsis above it is high, and an orbit
            // crossing it is elliptical.
            double atmTop = b.scienceValues != null ? b.scienceValues.spaceAltitudeThreshold : 250000;
            if (o.ApA < atmTop) return "Low Orbit";
            if (o.PeA > atmTop) return "High Orbit";
            return "Elliptical Orbit";
        }

        public static string Dist(double m)
        {
            double km = m / 1000.0;
            // 12,345,678 m prints "12,346 km"; 3e9 m reaches a million km and prints "3.00 Gm".
            if (Math.Abs(km) < 1e6) return km.ToString("N0", Inv) + " km";
            return (km / 1e6).ToString("N2", Inv) + " Gm";
        }

        // Elapsed time since launch. Days are counted in the game's own day length, which
        // is a setting, instead of a fixed 24 hours. Hours and minutes are fixed units.
        public static string MissionTime(double seconds)
        {
            // Details then adds no line.
            if (seconds <= 0 || double.IsNaN(seconds)) return null;
            double day = 21600.0;
            try { day = KSPUtil.dateTimeFormatter.Day; } catch { }
            long days = (long)Math.Floor(seconds / day);
            if (days >= 1) return days.ToString("N0", Inv) + (days == 1 ? " day" : " days") + " into the mission";
            long hours = (long)Math.Floor(seconds / 3600.0);
            if (hours >= 1) return hours + (hours == 1 ? " hour" : " hours") + " into the mission";
            // Under a minute still reads "1 minute".
            long minutes = Math.Max(1, (long)Math.Floor(seconds / 60.0));
            return minutes + (minutes == 1 ? " minute" : " minutes") + " into the mission";
        }
    }
}
