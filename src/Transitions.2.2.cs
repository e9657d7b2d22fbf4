using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Seamless
{
    // The scene transitions: the departures into the flight, editor,
    // tracking station and main menu scenes, and the editor's door camera.
    public sealed partial class Transitions : MonoBehaviour
    {
        // The door camera (v137): find the building's doors, turn the
        // editor camera out through them, and let ApplyDoorLook ease there
        // over S.launchDoorSeconds, widening to the flight camera's lens.
        // False (no doors found, no camera, runs at 0) keeps the steady shot.
        bool PlanDoorLook(EditorFacility fac)
        {
            // Cleared first so every false return, the catch included, leaves no list of camera
            // scripts from an earlier plan.
            doorCamDrivers = null;
            try
            {
                // Zero or less turns the door move off.
                if (S.launchDoorSeconds <= 0.0f) return false;
                EditorCamera ec = EditorCamera.Instance;
                Camera cam = ec != null ? ec.cam : null;
                if (cam == null) cam = Camera.main;
                if (cam == null) { Log.Info("door look: no editor camera"); return false; }
                EditorBounds bnd = EditorBounds.Instance;
                // Without editor bounds, a 60 m cube at the origin stands in for the build space.
                Bounds cb = bnd != null
                    ? bnd.constructionBounds
                    : new Bounds(Vector3.zero, new Vector3(60f, 60f, 60f));
                Vector3 centre = cb.center;
                // the floor under the build space - a ray down from above it
                // onto whatever it stands on, anything but the build's own parts
                float floor = cb.min.y;
                RaycastHit gh;
                // Only the first hit is read. Where that is one of the build's parts, the floor
                // stays at the bottom of the build space.
                if (Physics.Raycast(new Vector3(centre.x, cb.max.y, centre.z), Vector3.down, out gh,
                    cb.size.y * 2f + 50f, ~0, QueryTriggerInteraction.Ignore) && !IsPart(gh.collider))
                    floor = gh.point.y;
                // rays out in 72 headings from five heights above the floor;
                // each keeps its nearest hit on the building, 600 m where none
                float[] shootH = { 3f, 8f, 15f, 25f, 40f };
                // 72 headings at 5 degrees apart. Heading 0 is +z, turning toward +x, the same
                // measure as Atan2(x, z) elsewhere.
                float[,] far = new float[shootH.Length, 72];
                int scanned = 0;
                for (int si = 0; si < shootH.Length; si++)
                    for (int k = 0; k < 72; k++)
                    {
                        Vector3 o = new Vector3(centre.x, floor + shootH[si], centre.z);
                        Vector3 d = Quaternion.AngleAxis(k * 360f / 72f, Vector3.up) * Vector3.forward;
                        float best = 600f;
                        foreach (RaycastHit h in Physics.RaycastAll(o, d, 600f, ~0, QueryTriggerInteraction.Ignore))
                            if (h.collider != null && !IsPart(h.collider) && h.distance < best) best = h.distance;
                        // A ray with no building hit keeps 600 m, so scanned counts rays that met
                        // a wall, out of 360.
                        if (best < 600f) scanned++;
                        far[si, k] = best;
                    }
                // the furthest reach of each heading over all heights, and
                // the nearest of those - the walls' distance
                float[] maxUp = new float[72];
                for (int k = 0; k < 72; k++)
                    for (int si = 0; si < shootH.Length; si++)
                        maxUp[k] = Math.Max(maxUp[k], far[si, k]);
                // The nearest of the per-heading reaches. One heading fully open at every height
                // makes it no larger than the closest wall elsewhere.
                float wallUp = float.MaxValue;
                for (int k = 0; k < 72; k++) wallUp = Math.Min(wallUp, maxUp[k]);
                StringBuilder fl = new StringBuilder();
                // Every sixth heading, one per 30 degrees, keeps the log line short.
                for (int k = 0; k < 72; k += 6)
                    fl.Append(string.Format(CultureInfo.InvariantCulture, " {0}:{1:F0}", k * 5, maxUp[k]));
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "door look ({0}): build space centre {1}, floor {2:F1}, {3} of {4} rays hit the building; reach by heading (deg:m){5}",
                    fac, centre, floor, scanned, shootH.Length * 72, fl));
                // where the line of sight already faces (v141)
                Vector3 ec0 = cam.transform.forward;
                Diag(string.Format(CultureInfo.InvariantCulture, "door look: the editor camera faces heading {0:F0} deg (pitch {1:F0})",
                    Mathf.Atan2(ec0.x, ec0.z) * Mathf.Rad2Deg, Mathf.Asin(Mathf.Clamp(ec0.y, -1f, 1f)) * Mathf.Rad2Deg));

                // the forward: a setting, where the person has named the
                // doors; else the launch site in the scenery, where the
                // building has too few colliders; else the widest opening
                // in the walls; else nothing
                float heading = fac == EditorFacility.SPH ? S.sphDoorHeading : S.vabDoorHeading;
                Vector3 padPoint; bool padFound;
                float padHeading = FindLaunchSite(centre, cb, fac, out padPoint, out padFound);
                float forward;
                // NaN in the setting means no doors have been named.
                if (!float.IsNaN(heading)) forward = heading;
                else if (scanned < 72 && !float.IsNaN(padHeading)) forward = padHeading;
                else if (scanned >= 72)
                {
                    // A heading counts as open where some height reaches at least 2.5 times the
                    // wall distance and never less than 300 m. A 40 m wall needs 300 m; a 150 m
                    // wall needs 375 m.
                    float near2 = Math.Max(2.5f * wallUp, 300f);
                    int best = -1, bestLen = 0;
                    for (int k = 0; k < 72; k++)
                    {
                        if (maxUp[k] < near2) continue;
                        // Only the first heading of an open run starts a count, so each run is
                        // measured once, wrapping from heading 71 back to 0. Where every heading
                        // is open, no run has a start and best stays -1.
                        if (maxUp[(k + 71) % 72] >= near2) continue;
                        int len = 0;
                        while (len < 72 && maxUp[(k + len) % 72] >= near2) len++;
                        if (len > bestLen) { bestLen = len; best = k; }
                    }
                    // A run of 70 or more headings (350 degrees) is open almost all round, not a
                    // doorway, so it is refused like no run at all.
                    if (best < 0 || bestLen >= 70) { Log.Info("door look: no single opening found - no camera move"); return false; }
                    // The middle of the run: a run of 5 from heading 10 covers 50 to 70 degrees,
                    // giving (10 + 2) * 5 = 60.
                    forward = (best + (bestLen - 1) * 0.5f) * 360f / 72f;
                }
                else { Log.Info("door look: too few building colliders and no door meshes to find the doors - no camera move"); return false; }
                Vector3 outDir = Quaternion.AngleAxis(forward, Vector3.up) * Vector3.forward;

                // how tall the doors stand - the mean of the heights whose
                // rays reach past the walls; a share of the build space's
                // height where all or none of them do
                int bi2 = Mathf.RoundToInt(forward / 5f) % 72; if (bi2 < 0) bi2 += 72;
                float sumH = 0f; int hn = 0;
                for (int si = 0; si < shootH.Length; si++)
                    if (far[si, bi2] >= Math.Max(2.5f * wallUp, 300f)) { sumH += shootH[si]; hn++; }
                // With every height open or none, the mean says nothing, so a share of the build
                // space is used instead: 0.3 of a 30 m height gives 9 m, capped at 15.
                float openUp = hn > 0 && hn < shootH.Length ? sumH / hn : Math.Min(15f, 0.3f * cb.size.y);

                // the doorway's distance: the nearest wall hit within 60
                // degrees either side of the forward, at any height
                float doorWall = float.MaxValue;
                for (int d = -12; d <= 12; d++)
                {
                    int b = ((bi2 + d) % 72 + 72) % 72;
                    // the ray's length projected back onto the bearing
                    float off = Math.Abs(d) * 360f / 72f * Mathf.Deg2Rad;
                    for (int si = 0; si < shootH.Length; si++)
                        if (far[si, b] < 600f) doorWall = Math.Min(doorWall, far[si, b] * Mathf.Cos(off));
                }
                // With no hit, or one under 5 m, the distance falls back to the build space's
                // half-size along the bearing, at least 10 m. Extents of 30 by 20 facing straight
                // along z give 20 m.
                if (doorWall == float.MaxValue || doorWall < 5f) doorWall = Math.Max(10f, Vector3.Scale(cb.extents, new Vector3(Math.Abs(outDir.x), 0f, Math.Abs(outDir.z))).magnitude);

                // the camera at the doorway's height, half way out to it,
                // facing out through it
                doorCam = cam.transform;
                doorFromPos = doorCam.position;             // the editor's own starting frame
                doorFromRot = doorCam.rotation;
                // At the doorway's height above the floor, half way from the build space's centre
                // to the doorway.
                doorToPos = new Vector3(centre.x, floor + openUp, centre.z) + outDir * (0.5f * doorWall);
                doorToRot = Quaternion.LookRotation(outDir, Vector3.up);
                // the lens, from the editor's own to the flight camera's
                doorToTan = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180.0);
                doorFromTan = Math.Tan(cam.fieldOfView * 0.5 * Math.PI / 180.0);
                // where the forward came from the launch site, the shot aims
                // at it a little below the screen's middle; with the pad's
                // own mesh found, the end of the move is kept in the pad's
                // frame, so the flight scene opens on the same view
                launchCarry = false;
                // This mirrors the choice of the launch site's heading above, and needs a point to
                // aim at. A heading from door meshes leaves the point NaN, so that shot keeps the
                // plain outward look.
                if (float.IsNaN(heading) && !float.IsNaN(padHeading) && scanned < 72 && !float.IsNaN(padPoint.x))
                {
                    Vector3 aim = padPoint - doorToPos;
                    // Within 1 m of the point the aim has no usable direction, so the outward look
                    // stays.
                    if (aim.sqrMagnitude > 1f)
                    {
                        Vector3d ray = ShotSolver.Ray(0.0, -0.05, doorToTan, cam.aspect);
                        doorToRot = ShotSolver.AimAnyRay(aim, ray, Vector3.up);
                    }
                    if (padFound)
                    {
                        // The pad's frame turns with the line from the pad to the build space,
                        // flattened so it stays upright. The end pose is stored relative to it.
                        Vector3 fromPad = centre - padPoint;
                        fromPad.y = 0f;
                        if (fromPad.sqrMagnitude > 1f)
                        {
                            Quaternion pyaw = Quaternion.LookRotation(fromPad.normalized, Vector3.up);
                            launchRelPos = Quaternion.Inverse(pyaw) * (doorToPos - padPoint);
                            launchRelRot = Quaternion.Inverse(pyaw) * doorToRot;
                            launchTan = doorToTan;
                            launchCarry = true;
                            Log.Info(string.Format(CultureInfo.InvariantCulture,
                                "door look: ends {0:F0} m from the pad, {1:F0} m above its deck - the flight scene opens on the same view",
                                new Vector3(launchRelPos.x, 0f, launchRelPos.z).magnitude, launchRelPos.y));
                        }
                    }
                }
                // while the move runs, the editor's own camera scripts are off
                List<Behaviour> drivers = new List<Behaviour>();
                // Only scripts that were running are turned off and listed, so the list holds just
                // those to turn back on.
                foreach (Behaviour b in new Behaviour[] { UnityEngine.Object.FindObjectOfType<VABCamera>(), UnityEngine.Object.FindObjectOfType<SPHCamera>() })
                    if (b != null && b.enabled) { b.enabled = false; drivers.Add(b); }
                doorCamDrivers = drivers.ToArray();
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "door look: doors at heading {0:F0} deg{1}, {2:F0} m out, opening ~{3:F0} m up; camera from {4} to {5} over {6:F1} s",
                    forward, float.IsNaN(heading) ? "" : " (setting)", doorWall, openUp, doorFromPos, doorToPos, S.launchDoorSeconds));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("door look: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// True for names holding launchpad or launch_pad, or pad as a word with no letter either
        /// side: pad_01 and obj/pad match, padding and ipad do not.
        /// </summary>
        static bool IsPadName(string lower)
        {
            if (lower.Contains("launchpad") || lower.Contains("launch_pad")) return true;
            for (int i = lower.IndexOf("pad", StringComparison.Ordinal); i >= 0; i = lower.IndexOf("pad", i + 1, StringComparison.Ordinal))
            {
                bool leftOk = i == 0 || !char.IsLetter(lower[i - 1]);
                bool rightOk = i + 3 >= lower.Length || !char.IsLetter(lower[i + 3]);
                if (leftOk && rightOk) return true;
            }
            return false;
        }

        // where the launch site is, by the names of the scenery around the
        // building: the pad (the runway from the SPH), else the doors, else
        // the direction most of the far scenery lies in
        float FindLaunchSite(Vector3 centre, Bounds cb, EditorFacility fac, out Vector3 lookAt, out bool padFound)
        {
            padFound = false;
            lookAt = new Vector3(float.NaN, float.NaN, float.NaN);
            try
            {
                // Renderers nearer than this count as inside the building. Half-widths of 40 m
                // give 150, of 100 m give 200.
                float horizReach = Math.Max(150f, 2.0f * Math.Max(cb.extents.x, cb.extents.z));
                StringBuilder scen = new StringBuilder();
                List<KeyValuePair<string, Bounds>> wide = new List<KeyValuePair<string, Bounds>>();
                Renderer door = null;
                double doorBest = 0.0;
                Vector3 padSum = Vector3.zero; int padN = 0;
                Renderer padPos = null; double padPosBest = 0.0;
                int flagged = 0;
                Renderer[] all = UnityEngine.Object.FindObjectsOfType<Renderer>();
                int scenery = 0, far = 0;
                foreach (Renderer r in all)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r is ParticleSystemRenderer) continue;
                    // The build's own parts are never scenery.
                    if (r.GetComponentInParent<Part>() != null) continue;
                    Bounds rb = r.bounds;
                    Vector3 rel = rb.center - centre;
                    Vector3 horiz = new Vector3(rel.x, 0f, rel.z);
                    float horiz0 = horiz.magnitude;
                    // Beyond 20 km lies the backdrop, kept out of every vote.
                    if (horiz0 > 20000f) { far++; continue; }
                    string nm = r.gameObject.name, parent = r.transform.parent != null ? r.transform.parent.name : "";
                    // Name and parent are joined, so either one can carry the keyword.
                    string tag = (nm + "/" + parent).ToLowerInvariant();
                    bool pad = IsPadName(tag);
                    bool runway = tag.Contains("runway");
                    bool padCentre = (fac == EditorFacility.SPH ? runway : pad);
                    bool doorish = tag.Contains("door");
                    // Every flagged renderer is counted, but only the first 20 are written to the
                    // log.
                    if ((padCentre || doorish || runway || pad) && flagged++ < 20)
                        scen.Append(string.Format(CultureInfo.InvariantCulture, " '{0}/{1}' {2:F0} deg {3:F0} m size {4:F0};", parent, nm, Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, horiz0, rb.size.magnitude));
                    if (padCentre && horiz0 > horizReach) { padSum += rb.center; padN++; }
                    // the pad's own mesh, where one is named: the largest of them
                    if (fac != EditorFacility.SPH && horiz0 > horizReach && (nm.ToLowerInvariant() == "obj_pad" || parent.ToLowerInvariant().Contains("launchpad")))
                    { if (rb.size.magnitude > padPosBest) { padPosBest = rb.size.magnitude; padPos = r; } }
                    // Door meshes within 5 m of the centre give no usable bearing.
                    if (doorish && horiz0 > 5f && rb.size.magnitude > doorBest) { doorBest = rb.size.magnitude; door = r; }
                    // The same objects may also count as pad or doors above; only size and
                    // distance decide this vote.
                    if (horiz0 > horizReach && rb.size.magnitude < 20000f) wide.Add(new KeyValuePair<string, Bounds>(parent + "/" + nm, rb));
                    else scenery++;
                }
                Diag(string.Concat("door look: ", all.Length.ToString(), " renderers loaded, ", far.ToString(),
                    " beyond the backdrop (the planet's own Space Center), ", scenery.ToString(),
                    " inside / huge; named scenery (", flagged.ToString(), "):", flagged > 0 ? scen.ToString() : " none"));
                if (padN > 0)
                {
                    // The centre of the pad pieces, replaced below by the top of the pad's own
                    // mesh where one was found.
                    lookAt = padSum / padN;
                    // the top of the pad's own mesh, where one was found
                    if (padPos != null)
                    {
                        Bounds pbd = padPos.bounds;
                        lookAt = new Vector3(pbd.center.x, pbd.max.y, pbd.center.z);
                        Diag(string.Format(CultureInfo.InvariantCulture, "door look: the pad '{0}/{1}' deck at {2}",
                            padPos.transform.parent != null ? padPos.transform.parent.name : "", padPos.gameObject.name, lookAt));
                    }
                    padFound = padPos != null;
                    Vector3 toSite = lookAt - centre;
                    float heading = Mathf.Atan2(toSite.x, toSite.z) * Mathf.Rad2Deg;
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "door look: the launch site in the scenery: {0} pieces around {1}, at {2:F0} deg, {3:F0} m, {4:F0} m below the build space centre",
                        padN, lookAt, heading, new Vector3(toSite.x, 0f, toSite.z).magnitude, centre.y - lookAt.y));
                    // Headings are returned in 0..360.
                    return heading < 0f ? heading + 360f : heading;
                }
                if (door != null)
                {
                    Vector3 toDoor = door.bounds.center - centre;
                    float heading = Mathf.Atan2(toDoor.x, toDoor.z) * Mathf.Rad2Deg;
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "door look: the doors: '{0}' at {1:F0} deg", door.gameObject.name, heading));
                    // The doors give a heading but no point, so lookAt stays NaN and padFound
                    // false.
                    return heading < 0f ? heading + 360f : heading;
                }
                Vector3 wsum = Vector3.zero, osum = Vector3.zero;
                foreach (KeyValuePair<string, Bounds> p in wide)
                {
                    Vector3 off = p.Value.center - centre;
                    off.y = 0f;
                    // Unit vectors, so each renderer votes alike however far it lies. Agreement is
                    // the sum's length over the count: three on one bearing give 1.0, two opposite
                    // and one aside give 0.33.
                    wsum += off.normalized;
                    osum += p.Value.center;
                }
                StringBuilder wl = new StringBuilder();
                for (int i = 0; i < wide.Count && i < 15; i++)
                {
                    Vector3 off = wide[i].Value.center - centre;
                    wl.Append(string.Format(CultureInfo.InvariantCulture, " '{0}' {1:F0} deg {2:F0} m;", wide[i].Key, Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg, new Vector3(off.x, 0f, off.z).magnitude));
                }
                double agree = wide.Count > 0 ? wsum.magnitude / wide.Count : 0.0;
                Diag(string.Format(CultureInfo.InvariantCulture, "door look: {0} renderers outside the building (beyond {1:F0} m), agreeing {2:F2}:{3}",
                    wide.Count, horizReach, agree, wl));
                // At least three renderers, at least half in agreement; otherwise NaN.
                if (wide.Count >= 3 && agree >= 0.5)
                {
                    float heading = Mathf.Atan2(wsum.x, wsum.z) * Mathf.Rad2Deg;
                    lookAt = osum / wide.Count;
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "door look: the scenery lies at {0:F0} deg", heading));
                    return heading < 0f ? heading + 360f : heading;
                }
            }
            catch (Exception ex) { Log.Warn("door look: scenery: " + ex.Message); }
            return float.NaN;
        }

        /// <summary>
        /// Any exception counts as not a part, so the hit is kept as building.
        /// </summary>
        static bool IsPart(Collider c)
        {
            try { return c.GetComponentInParent<Part>() != null; } catch { return false; }
        }

        /// <summary>
        /// Sets the editor camera's pose and lens for the current point of the door move.
        /// </summary>
        void ApplyDoorLook()
        {
            if (doorCam == null) return;
            // one eased curve over S.launchDoorSeconds for position and aim
            double emph = Overlay.Ease((float)Math.Min(1.0, t / Math.Max(0.1, (double)S.launchDoorSeconds)));
            Vector3 p = Vector3.Lerp(doorFromPos, doorToPos, (float)emph);
            Quaternion q = Quaternion.Slerp(doorFromRot, doorToRot, (float)emph);
            doorCam.SetPositionAndRotation(p, q);
            // the lens rides the same curve, between the two tangents on a
            // log scale
            double tan = Math.Exp(Math.Log(doorFromTan) + (Math.Log(doorToTan) - Math.Log(doorFromTan)) * emph);
            Camera ecam = doorCam.GetComponent<Camera>();
            // A tangent of zero or less makes the log NaN or infinite; the check then leaves the
            // lens as it was.
            if (ecam != null && tan > 0.0) ecam.fieldOfView = (float)(2.0 * Math.Atan(tan) * 180.0 / Math.PI);
        }

        // the launch: a static departure to the flight scene, the card
        // naming the craft and the site it goes to
        bool TryStartLaunchFromBase()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition) return false;
            CelestialBody b = FlightGlobals.GetHomeBody();
            string name = CraftName(FlightDriver.newShipToLoadPath);
            if (string.IsNullOrEmpty(name)) name = "New vessel";
            // Without a game the launch is labelled as from the VAB.
            launchFacility = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.editorFacility : EditorFacility.VAB;
            titleText = name;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            carryValid = false;
            // A launch from here has no door move, so no pose in the pad's frame is carried into
            // flight.
            launchCarry = false;
            Log.Info("launching " + name + " (" + launchFacility.ToString() + ") to " + FlightDriver.LaunchSiteName
                + " from the " + (HighLogic.LoadedScene == GameScenes.SPACECENTER ? "Space Center" : "Tracking Station"));
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, b, 10.0, false,
                GameScenes.FLIGHT, Kind.Launch);
            return true;
        }

        // what the quit card names the game's mode by; null for any other
        // mode, which keeps the cut
        static string ModeName(Game g)
        {
            switch (g.Mode)
            {
                case Game.Modes.CAREER: return "Career";
                case Game.Modes.SCIENCE_SANDBOX: return "Science";
                case Game.Modes.SANDBOX: return "Sandbox";
                default: return null;
            }
        }

        // the quit to the main menu: from flight, the Space Center and the
        // Tracking Station the camera pulls back from where it is; from
        // anywhere else a static departure
        bool TryStartQuit()
        {
            S = Settings.Load();
            if (!S.enabled || !S.mainMenuTransition) return false;
            Game g = HighLogic.CurrentGame;
            if (g == null) return false;
            string mode = ModeName(g);
            // The card needs a mode name; returning false keeps the game's own cut.
            if (mode == null) return false;       // a mode the card cannot name
            CelestialBody b = FlightGlobals.GetHomeBody();
            if (b == null) return false;
            // The save's folder first, then the game's title, then a fixed name.
            string title = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(title)) title = g.Title;
            if (string.IsNullOrEmpty(title)) title = "Kerbal Space Program";
            string date = SafeDate();
            titleText = "Leaving " + title;
            detailText = mode + (string.IsNullOrEmpty(date) ? "" : "   ·   " + date);
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            carryValid = false;
            // The home body unless the flight branch finds the vessel's own.
            travelBody = b; travelCenter = null;

            switch (HighLogic.LoadedScene)
            {
                case GameScenes.FLIGHT:
                {
                    Vessel av = FlightGlobals.ActiveVessel;
                    FlightCamera fc = FlightCamera.fetch;
                    if (av == null || av.mainBody == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null)
                        break;
                    travelBody = av.mainBody;
                    pullBack = true;
                    Log.Info("quitting to the main menu from " + av.vesselName);
                    BeginFromFlight(av, fc, GameScenes.MAINMENU, Kind.ToMainMenu);
                    return true;
                }
                case GameScenes.SPACECENTER:
                {
                    // No camera to pull back from: the static departure below.
                    if (FlightCamera.fetch == null || ScaledCamera.Instance == null) break;
                    pullBack = true;
                    Log.Info("quitting to the main menu from the Space Center");
                    BeginFromKscCamera(GameScenes.MAINMENU, Kind.ToMainMenu);
                    return true;
                }
                case GameScenes.TRACKSTATION:
                {
                    PlanetariumCamera pc = PlanetariumCamera.fetch;
                    if (pc == null || ScaledCamera.Instance == null) break;
                    PlanetariumRig rig = new PlanetariumRig(S, pc);
                    Vector3d a0 = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
                    pullBack = true;
                    Log.Info("quitting to the main menu from the Tracking Station");
                    BeginCommon(rig, rig.Center, rig.Release, NearestBody(a0, b), 10.0, false,
                        GameScenes.MAINMENU, Kind.ToMainMenu);
                    return true;
                }
            }

            // everything else kept the cut
            staticDepart = true;
            Log.Info("quitting to the main menu from the " + HighLogic.LoadedScene.ToString());
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, b, 10.0, false,
                GameScenes.MAINMENU, Kind.ToMainMenu);
            return true;
        }


        // the departure from the editor: static, the card naming the
        // destination - the Tracking Station, or an editor of the Space Center
        bool TryStartEditorStatic(GameScenes scene, Kind k)
        {
            S = Settings.Load();
            // Which setting gates the move depends on the destination.
            if (!S.enabled || (scene == GameScenes.TRACKSTATION ? !S.trackingStationTransition : !S.editorTransition)) return false;
            CelestialBody b = FlightGlobals.GetHomeBody();
            if (b == null) return false;
            if (scene == GameScenes.TRACKSTATION)
            {
                titleText = "Tracking Station";
                detailText = ArrivalText.BodyName(b) + "\n" + SafeDate();
                // the tracking station opens aimed at the Space Center
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                // The aim is from the home body's centre toward the Space Center.
                if (pc != null) AimTrackingOpening(pc, KscSite(b) - b.position, "the Space Center");
            }
            else
            {
                titleText = EditorName(EditorDriver.editorFacility);
                detailText = "Kerbal Space Center\n" + SafeDate();
            }
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            Log.Info("leaving the editor for the " + titleText);
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, b, 10.0, false, scene, k);
            return true;
        }

        // the card's name for an editor: the facility's own name, with a
        // fallback where it is missing
        static string EditorName(EditorFacility f)
        {
            bool sph = f == EditorFacility.SPH;
            // The fixed names stand in where the facility gives none.
            return FacilityName(Facility(sph ? "SpaceplaneHangar" : "VehicleAssemblyBuilding"), sph ? "Spaceplane Hangar" : "Vehicle Assembly Building");
        }

        // from the editor to the vessel a resumed game's flight scene
        // focuses on: a static departure, the card naming the vessel

        bool TryStartEditorToVessel()
        {
            S = Settings.Load();
            if (!S.enabled || !S.vesselSwitchTransition) return false;
            // only a resumed game, from the save or from the cache
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_FILE
                && FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE) return false;
            ProtoVessel pv = null;
            try
            {
                // The cache is read only when resuming from it and it exists; otherwise the
                // current game.
                Game store = FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE
                    && FlightDriver.FlightStateCache != null ? FlightDriver.FlightStateCache : HighLogic.CurrentGame;
                int focus = FlightDriver.FocusVesselAfterLoad;
                List<ProtoVessel> pvs = store != null && store.flightState != null ? store.flightState.protoVessels : null;
                // An out-of-range focus index, or any failure reading the store, leaves pv null
                // and keeps the cut.
                if (pvs != null && focus >= 0 && focus < pvs.Count) pv = pvs[focus];
            }
            catch { }
            if (pv == null) return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            CelestialBody at = null;
            // An unknown body index leaves at null; the card then shows the situation with no
            // place.
            try { at = FlightGlobals.Bodies[pv.orbitSnapShot.ReferenceBodyIndex]; } catch { }
            targetId = pv.vesselID;
            titleText = string.IsNullOrEmpty(pv.vesselName) ? "Vessel" : pv.vesselName;
            detailText = ProtoSituation(pv, at) + "\n" + SafeDate();
            switchVessel = null; framedBody = null;
            lowerThird = true;
            staticDepart = true;
            carryValid = false;
            Log.Info("editor -> " + titleText + " (" + (at != null ? at.bodyName : "?") + ", " + pv.situation.ToString() + ")");
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10.0, false,
                GameScenes.FLIGHT, Kind.VesselSwitch);
            return true;
        }

        // what the vessel is doing, for the card - situation-level only,
        // one line
        static string ProtoSituation(ProtoVessel pv, CelestialBody b)
        {
            // Without a body the card reads the situation alone, such as "Orbiting ", and other
            // situations give only the place.
            string place = b != null ? ArrivalText.BodyName(b) : "";
            switch (pv.situation)
            {
                case Vessel.Situations.LANDED: return "Landed at " + place;
                case Vessel.Situations.SPLASHED: return "Splashed down at " + place;
                case Vessel.Situations.PRELAUNCH: return "Ready to launch at " + place;
                case Vessel.Situations.FLYING: return "Flying over " + place;
                case Vessel.Situations.SUB_ORBITAL: return "Sub-orbital at " + place;
                case Vessel.Situations.ORBITING: return "Orbiting " + place;
                case Vessel.Situations.ESCAPING: return "Escaping " + place;
                case Vessel.Situations.DOCKED: return "Docked at " + place;
                default: return place;
            }
        }


    }
}
