/*
 * Plans and drives the editor camera's flight to the building doors, and starts the launch,
 * quit-to-menu and leave-editor transitions. PlanDoorLook measures the building with raycasts and
 * picks a door heading: first from a setting, then from FindLaunchSite's scenery search when the
 * building has few colliders, otherwise from the widest open gap. It stores start and end poses in
 * the door fields for ApplyDoorLook to blend each frame, so it must run first. CaptureBaseView
 * saves the departing camera in the home body's frame, and BaseCarryPose rebuilds it once for the
 * launch shot. The TryStart methods reload settings, fill the title, detail and flag fields, and
 * then hand over to BeginCommon or a sibling starter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        // Plans the editor camera's move from where it stands to the building's doors, looking out at
        // the launch site. The cameras that drive it are switched off while it moves.
        private bool PlanDoorLook(EditorFacility fac)
        {
            // Cleared before anything else so every early return leaves no driver list from an
            // earlier plan; the list is filled only once the plan has succeeded.
            doorCamDrivers = null;
            try
            {
                // A duration of zero or less turns the door move off.
                if (S.launchDoorSeconds <= 0f) return false;

                EditorCamera editorCamera = EditorCamera.Instance;
                Camera cam = editorCamera != null ? editorCamera.cam : null;
                // Falls back to Camera.main when the editor camera or its cam is absent.
                if (cam == null) cam = Camera.main;
                if (cam == null)
                {
                    Log.Info("door look: no editor camera");
                    return false;
                }

                EditorBounds editorBounds = EditorBounds.Instance;
                // Without EditorBounds, a 60 m cube around the world origin stands in for the
                // build space.
                Bounds build = editorBounds != null
                    ? editorBounds.constructionBounds
                    : new Bounds(Vector3.zero, new Vector3(60f, 60f, 60f));
                Vector3 centre = build.center;
                float floor = build.min.y;
                RaycastHit floorHit;
                // Casts down from the top of the build space to find the real floor, skipping
                // vessel parts so a craft on the floor is not taken for it; the length size.y*2+50
                // reaches past the bottom. On a miss, build.min.y stays the floor.
                if (Physics.Raycast(new Vector3(centre.x, build.max.y, centre.z), Vector3.down, out floorHit,
                        build.size.y * 2f + 50f, -1, QueryTriggerInteraction.Ignore) && !IsPart(floorHit.collider))
                    floor = floorHit.point.y;

                // The building's reach around the build space, at a few heights and 72 headings
                float[] heights = new float[] { 3f, 8f, 15f, 25f, 40f };
                // reach[h, d] is the distance to the nearest non-part collider at heights[h] above
                // the floor on heading d*5 degrees, with 600 meaning nothing was hit.
                float[,] reach = new float[heights.Length, 72];
                int hits = 0;
                for (int h = 0; h < heights.Length; h++)
                {
                    for (int d = 0; d < 72; d++)
                    {
                        Vector3 origin = new Vector3(centre.x, floor + heights[h], centre.z);
                        // Heading 0 is +z and 90 is +x. For example, d = 18 turns forward by 90
                        // degrees about up, giving +x.
                        Vector3 dir = Quaternion.AngleAxis(d * 360f / 72f, Vector3.up) * Vector3.forward;
                        float nearest = 600f;
                        // RaycastAll returns hits in no set order, so the nearest is found by
                        // scanning them all.
                        foreach (RaycastHit hit in Physics.RaycastAll(origin, dir, 600f, -1, QueryTriggerInteraction.Ignore))
                        {
                            if (hit.collider != null && !IsPart(hit.collider) && hit.distance < nearest)
                                nearest = hit.distance;
                        }
                        // hits counts struck rays out of 5 * 72 = 360; fewer than 72 is treated
                        // below as too little building to measure.
                        if (nearest < 600f) hits++;
                        reach[h, d] = nearest;
                    }
                }

                // open[d] is the furthest reach at any height, so a doorway that is open at only
                // one sampled height still counts as open. closest is the nearest wall over all
                // headings.
                float[] open = new float[72];
                for (int d = 0; d < 72; d++)
                    for (int h = 0; h < heights.Length; h++)
                        open[d] = Math.Max(open[d], reach[h, d]);
                float closest = float.MaxValue;
                for (int d = 0; d < 72; d++)
                    closest = Math.Min(closest, open[d]);

                StringBuilder byHeading = new StringBuilder();
                // Logs every sixth heading, which is every 30 degrees, giving 12 entries.
                for (int d = 0; d < 72; d += 6)
                    byHeading.Append(string.Format(CultureInfo.InvariantCulture, " {0}:{1:F0}", d * 5, open[d]));
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "door look ({0}): build space centre {1}, floor {2:F1}, {3} of {4} rays hit the building; reach by heading (deg:m){5}",
                    fac, centre, floor, hits, heights.Length * 72, byHeading));

                // Uses the same heading convention as the rays, so the logged direction can be
                // compared with the reach table.
                Vector3 facing = cam.transform.forward;
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "door look: the editor camera faces heading {0:F0} deg (pitch {1:F0})",
                    Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg,
                    Mathf.Asin(Mathf.Clamp(facing.y, -1f, 1f)) * Mathf.Rad2Deg));

                // A number here overrides all detection; NaN leaves the choice to the scenery or
                // the geometry.
                float setting = fac == EditorFacility.SPH ? S.sphDoorHeading : S.vabDoorHeading;
                Vector3 siteAt;
                bool padFound;
                float site = FindLaunchSite(centre, build, fac, out siteAt, out padFound);

                float heading;
                // Priority is the setting, then the scenery heading (only when fewer than 72 rays
                // hit), then the widest open run. When the building is well measured, its geometry
                // wins even if a site was found.
                if (!float.IsNaN(setting))
                {
                    heading = setting;
                }
                else if (hits < 72 && !float.IsNaN(site))
                {
                    heading = site;
                }
                else
                {
                    if (hits < 72)
                    {
                        Log.Info("door look: too few building colliders and no door meshes to find the doors - no camera move");
                        return false;
                    }
                    // The widest run of open headings
                    float openReach = Math.Max(2.5f * closest, 300f);
                    int runStart = -1;
                    int runLength = 0;
                    for (int d = 0; d < 72; d++)
                    {
                        // A run is counted only from an open heading whose predecessor is closed.
                        // The % 72 wraps around, so a run crossing heading 0 is measured once from
                        // its true start. If every heading is open, no start exists and runStart
                        // stays -1.
                        if (open[d] < openReach || open[(d + 72 - 1) % 72] >= openReach) continue;
                        int len = 0;
                        while (len < 72 && open[(d + len) % 72] >= openReach) len++;
                        if (len > runLength)
                        {
                            runLength = len;
                            runStart = d;
                        }
                    }
                    // A run of 70 or more headings (350 degrees or more) is open almost
                    // everywhere, so it gives no single opening.
                    if (runStart < 0 || runLength >= 70)
                    {
                        Log.Info("door look: no single opening found - no camera move");
                        return false;
                    }
                    // Aims at the middle of the run. For example, runStart 10 with runLength 5
                    // gives (10 + 2) * 5 = 60 degrees. A run that wraps can exceed 360, which the
                    // % 72 below folds back.
                    heading = (runStart + (runLength - 1) * 0.5f) * 360f / 72f;
                }

                Vector3 doorDir = Quaternion.AngleAxis(heading, Vector3.up) * Vector3.forward;
                // Picks the sampled column nearest the heading. A negative heading from the
                // setting, such as -90, gives -18 % 72 = -18, which becomes 54 (270 degrees).
                int column = Mathf.RoundToInt(heading / 5f) % 72;
                if (column < 0) column += 72;

                // How high the opening reaches at that heading
                float openHeights = 0f;
                // openingUp averages the sample heights that are open in this column. For example,
                // open at 3, 8 and 15 gives about 8.7 m.
                int openCount = 0;
                for (int h = 0; h < heights.Length; h++)
                {
                    if (reach[h, column] >= Math.Max(2.5f * closest, 300f))
                    {
                        openHeights += heights[h];
                        openCount++;
                    }
                }
                // When no height or every height is open, the opening's top cannot be told, so it
                // falls back to 15 m or 30% of the build height, whichever is smaller.
                float openingUp = openCount > 0 && openCount < heights.Length
                    ? openHeights / openCount
                    : Math.Min(15f, 0.3f * build.size.y);

                // How far out the walls stand around that heading
                float wallOut = float.MaxValue;
                // Looks up to 12 columns (60 degrees) either side and projects each wall hit onto
                // the door direction. For example, a wall 40 m away at 60 degrees off counts as 40
                // * cos 60 = 20 m out.
                for (int off = -12; off <= 12; off++)
                {
                    int d = ((column + off) % 72 + 72) % 72;
                    float angle = Math.Abs(off) * 360f / 72f * Mathf.Deg2Rad;
                    for (int h = 0; h < heights.Length; h++)
                    {
                        if (reach[h, d] < 600f)
                            wallOut = Math.Min(wallOut, reach[h, d] * Mathf.Cos(angle));
                    }
                }
                // With no wall hit or one under 5 m, the build extents along the door direction
                // are used instead, with a floor of 10 m.
                if (wallOut == float.MaxValue || wallOut < 5f)
                    wallOut = Math.Max(10f, Vector3.Scale(build.extents, new Vector3(Math.Abs(doorDir.x), 0f, Math.Abs(doorDir.z))).magnitude);

                doorCam = cam.transform;
                doorFromPos = doorCam.position;
                doorFromRot = doorCam.rotation;
                // The camera ends halfway from the build centre to the wall, at the opening's
                // height, still inside the doors.
                doorToPos = new Vector3(centre.x, floor + openingUp, centre.z) + doorDir * (0.5f * wallOut);

                Vector3 path = doorToPos - doorFromPos;
                float pathLength = path.magnitude;
                // If a non-part collider lies on the straight path, the end is pulled back to 1 m
                // before it, clamped between 1 m and the full path length. A raycast failure only
                // logs and keeps the planned end.
                if (pathLength > 1f)
                {
                    try
                    {
                        foreach (RaycastHit hit in Physics.RaycastAll(doorFromPos, path.normalized, pathLength - 1f, -1, QueryTriggerInteraction.Ignore))
                        {
                            if (hit.collider == null || IsPart(hit.collider)) continue;
                            doorToPos = doorFromPos + path.normalized * Math.Max(1f, Math.Min(pathLength, hit.distance - 1f));
                            Log.Info(string.Format(CultureInfo.InvariantCulture, "door look: stopped at '{0}' ({1:F1} m in)",
                                hit.collider.gameObject.name, (doorToPos - doorFromPos).magnitude));
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn("door look raycast: " + e.Message);
                    }
                }

                // The default end view looks level along the door heading.
                doorToRot = Quaternion.LookRotation(doorDir, Vector3.up);
                // Both fields of view are kept as tangents of half the angle so ApplyDoorLook can
                // blend the zoom in log space.
                doorFromTan = Math.Tan(cam.fieldOfView * 0.5 * Math.PI / 180d);
                doorToTan = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180d);

                launchCarry = false;
                // Only a heading that came from the scenery, with a known site point, re-aims the
                // end view through ShotSolver toward that point.
                if (float.IsNaN(setting) && !float.IsNaN(site) && hits < 72 && !float.IsNaN(siteAt.x))
                {
                    Vector3 toSite = siteAt - doorToPos;
                    if (toSite.sqrMagnitude > 1f)
                    {
                        Vector3d ray = ShotSolver.Ray(0d, -0.05, doorToTan, cam.aspect);
                        doorToRot = ShotSolver.AimAnyRay((Vector3d)toSite, ray, (Vector3d)Vector3.up);
                    }
                    // With a real pad deck, the end pose is stored in a level frame at the pad
                    // facing the building. launchRelPos, launchRelRot and launchTan can then be
                    // placed again around the pad after the scene changes.
                    if (padFound)
                    {
                        Vector3 toBuilding = centre - siteAt;
                        // Zeroing y keeps the pad frame upright, so only its horizontal direction
                        // to the building defines it.
                        toBuilding.y = 0f;
                        if (toBuilding.sqrMagnitude > 1f)
                        {
                            Quaternion padFrame = Quaternion.LookRotation(toBuilding.normalized, Vector3.up);
                            launchRelPos = Quaternion.Inverse(padFrame) * (doorToPos - siteAt);
                            launchRelRot = Quaternion.Inverse(padFrame) * doorToRot;
                            launchTan = doorToTan;
                            launchCarry = true;
                            Log.Info(string.Format(CultureInfo.InvariantCulture,
                                "door look: ends {0:F0} m from the pad, {1:F0} m above its deck - the flight scene opens on the same view",
                                new Vector3(launchRelPos.x, 0f, launchRelPos.z).magnitude, launchRelPos.y));
                        }
                    }
                }

                // Switches off only the enabled VAB and SPH camera components, so they cannot move
                // the camera during the scripted flight. The ones switched off are kept in
                // doorCamDrivers.
                List<Behaviour> drivers = new List<Behaviour>();
                foreach (Behaviour driver in new Behaviour[] { UnityEngine.Object.FindObjectOfType<VABCamera>(), UnityEngine.Object.FindObjectOfType<SPHCamera>() })
                {
                    if (driver != null && driver.enabled)
                    {
                        driver.enabled = false;
                        drivers.Add(driver);
                    }
                }
                doorCamDrivers = drivers.ToArray();

                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "door look: doors at heading {0:F0} deg{1}, {2:F0} m out, opening ~{3:F0} m up; camera from {4} to {5} over {6:F1} s",
                    heading, float.IsNaN(setting) ? "" : " (setting)", wallOut, openingUp, doorFromPos, doorToPos, S.launchDoorSeconds));
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("door look: " + e.Message);
                return false;
            }
        }

        // Remembers the view being left, relative to the home body, so the launch shot can start from it.
        private void CaptureBaseView(CelestialBody home)
        {
            // Cleared first so an early return or exception never leaves an older view marked
            // valid.
            baseCarry = false;
            try
            {
                if (home == null) return;

                Vector3d position;
                Quaternion rotation;
                float fov;
                // The planetarium camera lives in scaled space, so its position is converted to
                // local space to match the flight camera branch.
                if (HighLogic.LoadedScene == GameScenes.TRACKSTATION)
                {
                    PlanetariumCamera pc = PlanetariumCamera.fetch;
                    Camera cam = pc != null ? pc.GetComponent<Camera>() : null;
                    if (pc == null || cam == null) return;
                    position = ScaledSpace.ScaledToLocalSpace((Vector3d)pc.transform.position);
                    rotation = pc.transform.rotation;
                    fov = cam.fieldOfView;
                }
                else
                {
                    FlightCamera fc = FlightCamera.fetch;
                    if (fc == null) return;
                    position = (Vector3d)fc.transform.position;
                    rotation = fc.transform.rotation;
                    Camera cam = fc.mainCamera != null ? fc.mainCamera : Camera.main;
                    // The field of view comes from mainCamera, then Camera.main, and finally from
                    // FlightCamera's own FieldOfView.
                    fov = cam != null ? cam.fieldOfView : fc.FieldOfView;
                }

                // Stores the offset and rotation in the home body's rotating frame, so the view
                // can be placed again correctly after the body has turned. The offset passes
                // through float precision here.
                Quaternion toBody = Quaternion.Inverse(BodyRotation(home));
                baseCarryRel = (Vector3d)(toBody * (Vector3)(position - home.position));
                baseCarryRot = toBody * rotation;
                baseCarryTan = Math.Tan(fov * 0.5 * Math.PI / 180d);
                baseCarry = true;
            }
            catch (Exception e)
            {
                Log.Warn("launch view: " + e.Message);
            }
        }

        // The remembered view, placed again around the home body, relative to the launched craft.
        private bool BaseCarryPose(Vessel v, Vector3d anchor, out CamPose pose)
        {
            pose = default(CamPose);
            // The saved view can be used at most once: the flag is cleared on every call, whether
            // or not a pose results. The vessel must orbit the home body.
            baseCarry = false;
            try
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (home == null || v == null || v.mainBody != home)
                    return false;

                Quaternion bodyRot = BodyRotation(home);
                // Rebuilds the world position with the body's current rotation, and the pose is
                // returned relative to anchor.
                Vector3d position = home.position + (Vector3d)(bodyRot * (Vector3)baseCarryRel);
                pose = new CamPose(position - anchor, bodyRot * baseCarryRot, baseCarryTan);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "launch shot: the view that was left, {0:F1} km from the craft", (position - anchor).magnitude / 1000d));
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("launch view: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True for "launchpad" or "launch_pad" anywhere, or for "pad" as a standalone word with no
        /// letter on either side. So "obj_pad" and "pad01" match, while "keypad" and "padding" do
        /// not. Expects lower-case input.
        /// </summary>
        private static bool IsPadName(string lower)
        {
            if (lower.Contains("launchpad") || lower.Contains("launch_pad")) return true;
            for (int i = lower.IndexOf("pad", StringComparison.Ordinal); i >= 0; i = lower.IndexOf("pad", i + 1, StringComparison.Ordinal))
            {
                bool before = i == 0 || !char.IsLetter(lower[i - 1]);
                bool after = i + 3 >= lower.Length || !char.IsLetter(lower[i + 3]);
                if (before && after) return true;
            }
            return false;
        }

        // The heading of the launch site (or the doors, or the scenery) from the build space, in degrees,
        // or NaN when the scenery does not tell.
        private float FindLaunchSite(Vector3 centre, Bounds cb, EditorFacility fac, out Vector3 lookAt, out bool padFound)
        {
            padFound = false;
            lookAt = new Vector3(float.NaN, float.NaN, float.NaN);
            try
            {
                // Pieces farther than 150 m, or twice the larger horizontal half-extent of the
                // build space, count as outside the building. Extents of 60 m give 120, so 150
                // applies.
                float outside = Math.Max(150f, 2f * Math.Max(cb.extents.x, cb.extents.z));
                StringBuilder named = new StringBuilder();
                List<KeyValuePair<string, Bounds>> outsiders = new List<KeyValuePair<string, Bounds>>();
                Renderer door = null;
                double doorSize = 0d;
                Vector3 siteSum = Vector3.zero;
                int siteCount = 0;
                Renderer pad = null;
                double padSize = 0d;
                int namedCount = 0;
                Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
                int inside = 0;
                int backdrop = 0;

                foreach (Renderer rend in renderers)
                {
                    // Ignores null, disabled, inactive and particle renderers, and anything
                    // belonging to a vessel part.
                    if (rend == null || !rend.enabled || !rend.gameObject.activeInHierarchy
                        || rend is ParticleSystemRenderer || rend.GetComponentInParent<Part>() != null)
                        continue;

                    Bounds bounds = rend.bounds;
                    Vector3 offset = bounds.center - centre;
                    float flat = new Vector3(offset.x, 0f, offset.z).magnitude;
                    // Anything over 20 km away horizontally is counted as backdrop and takes no
                    // further part.
                    if (flat > 20000f)
                    {
                        backdrop++;
                        continue;
                    }

                    string name = rend.gameObject.name;
                    string parent = rend.transform.parent != null ? rend.transform.parent.name : "";
                    // Joining the object name with its parent's name lets a pad or door be
                    // recognised from either one.
                    string key = (name + "/" + parent).ToLowerInvariant();
                    bool isPad = IsPadName(key);
                    bool isRunway = key.Contains("runway");
                    // The launch site is the runway for the SPH and the pad for the VAB.
                    bool isSite = fac == EditorFacility.SPH ? isRunway : isPad;
                    bool isDoor = key.Contains("door");

                    // The short-circuit makes namedCount count every named piece, while only the
                    // first 20 are written into the log text.
                    if ((isSite || isDoor || isRunway || isPad) && namedCount++ < 20)
                        named.Append(string.Format(CultureInfo.InvariantCulture, " '{0}/{1}' {2:F0} deg {3:F0} m size {4:F0};",
                            parent, name, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, flat, bounds.size.magnitude));

                    // Site pieces outside the building are averaged later into one site point.
                    if (isSite && flat > outside)
                    {
                        siteSum += bounds.center;
                        siteCount++;
                    }
                    // VAB only: keeps the largest outside renderer named obj_pad, or whose parent
                    // mentions launchpad, as the pad deck.
                    if (fac != EditorFacility.SPH && flat > outside
                        && (name.ToLowerInvariant() == "obj_pad" || parent.ToLowerInvariant().Contains("launchpad"))
                        && bounds.size.magnitude > padSize)
                    {
                        padSize = bounds.size.magnitude;
                        pad = rend;
                    }
                    // The largest door-named renderer more than 5 m from the centre is kept as a
                    // fallback when no site is found.
                    if (isDoor && flat > 5f && bounds.size.magnitude > doorSize)
                    {
                        doorSize = bounds.size.magnitude;
                        door = rend;
                    }
                    // Outside pieces smaller than 20 km feed the scenery vote below; everything
                    // else is counted as inside or huge.
                    if (flat > outside && bounds.size.magnitude < 20000f)
                    {
                        outsiders.Add(new KeyValuePair<string, Bounds>(parent + "/" + name, bounds));
                        continue;
                    }
                    inside++;
                }

                Diag("door look: " + renderers.Length + " renderers loaded, " + backdrop
                    + " beyond the backdrop (the planet's own Space Center), " + inside
                    + " inside / huge; named scenery (" + namedCount + "):" + (namedCount > 0 ? named.ToString() : " none"));

                // Decision order is site pieces, then the door, then the agreed direction of
                // outside scenery.
                if (siteCount > 0)
                {
                    lookAt = siteSum / siteCount;
                    if (pad != null)
                    {
                        Bounds deck = pad.bounds;
                        // A found pad replaces the averaged centre with the top centre of its
                        // deck, which gives a point to frame.
                        lookAt = new Vector3(deck.center.x, deck.max.y, deck.center.z);
                        Diag(string.Format(CultureInfo.InvariantCulture, "door look: the pad '{0}/{1}' deck at {2}",
                            pad.transform.parent != null ? pad.transform.parent.name : "",
                            pad.gameObject.name, lookAt));
                    }
                    padFound = pad != null;
                    Vector3 toSite = lookAt - centre;
                    float siteHeading = Mathf.Atan2(toSite.x, toSite.z) * Mathf.Rad2Deg;
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "door look: the launch site in the scenery: {0} pieces around {1}, at {2:F0} deg, {3:F0} m, {4:F0} m below the build space centre",
                        siteCount, lookAt, siteHeading, new Vector3(toSite.x, 0f, toSite.z).magnitude, centre.y - lookAt.y));
                    // Headings are returned in the range 0 to 360, matching the column maths in
                    // PlanDoorLook.
                    return siteHeading < 0f ? siteHeading + 360f : siteHeading;
                }

                if (door != null)
                {
                    Vector3 toDoor = door.bounds.center - centre;
                    float doorHeading = Mathf.Atan2(toDoor.x, toDoor.z) * Mathf.Rad2Deg;
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "door look: the doors: '{0}' at {1:F0} deg",
                        door.gameObject.name, doorHeading));
                    return doorHeading < 0f ? doorHeading + 360f : doorHeading;
                }

                Vector3 dirSum = Vector3.zero;
                Vector3 centreSum = Vector3.zero;
                foreach (KeyValuePair<string, Bounds> entry in outsiders)
                {
                    Vector3 dir = entry.Value.center - centre;
                    dir.y = 0f;
                    dirSum += dir.normalized;
                    centreSum += entry.Value.center;
                }

                StringBuilder listed = new StringBuilder();
                for (int i = 0; i < outsiders.Count && i < 15; i++)
                {
                    Vector3 off = outsiders[i].Value.center - centre;
                    listed.Append(string.Format(CultureInfo.InvariantCulture, " '{0}' {1:F0} deg {2:F0} m;",
                        outsiders[i].Key, Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg, new Vector3(off.x, 0f, off.z).magnitude));
                }

                // Agreement is the length of the summed unit directions divided by the count: 1
                // when all point the same way, near 0 when spread. For example, three pieces at 0
                // degrees and one at 180 give 2 / 4 = 0.5.
                double agreement = outsiders.Count > 0 ? dirSum.magnitude / outsiders.Count : 0d;
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "door look: {0} renderers outside the building (beyond {1:F0} m), agreeing {2:F2}:{3}",
                    outsiders.Count, outside, agreement, listed));
                // Needs at least three outside pieces that agree at 0.5 or more; lookAt is then
                // the mean of their centres.
                if (outsiders.Count >= 3 && agreement >= 0.5)
                {
                    float sceneryHeading = Mathf.Atan2(dirSum.x, dirSum.z) * Mathf.Rad2Deg;
                    lookAt = centreSum / outsiders.Count;
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "door look: the scenery lies at {0:F0} deg", sceneryHeading));
                    return sceneryHeading < 0f ? sceneryHeading + 360f : sceneryHeading;
                }
            }
            catch (Exception e)
            {
                Log.Warn("door look: scenery: " + e.Message);
            }
            // NaN means the scenery decided nothing, including after an exception; PlanDoorLook
            // tests for it with float.IsNaN.
            return float.NaN;
        }

        /// <summary>
        /// Any exception while looking up the parent counts as not a part.
        /// </summary>
        private static bool IsPart(Collider c)
        {
            try
            {
                return c.GetComponentInParent<Part>() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing until PlanDoorLook has set doorCam.
        /// </summary>
        private void ApplyDoorLook()
        {
            if (doorCam == null) return;

            // k is the eased fraction of t over S.launchDoorSeconds, capped at 1, with the
            // duration floored at 0.1 s to avoid dividing by zero.
            double k = Overlay.Ease((float)Math.Min(1d, t / Math.Max(0.1, (double)S.launchDoorSeconds)));
            Vector3 position = Vector3.Lerp(doorFromPos, doorToPos, (float)k);
            Quaternion rotation = Quaternion.Slerp(doorFromRot, doorToRot, (float)k);
            doorCam.SetPositionAndRotation(position, rotation);

            // Blending log tangents gives a geometric zoom. From tan 1 (90 degrees) to 0.25 at k =
            // 0.5, the tangent is 0.5, which is about a 53 degree field of view.
            double tan = Math.Exp(Math.Log(doorFromTan) + (Math.Log(doorToTan) - Math.Log(doorFromTan)) * k);
            Camera cam = doorCam.GetComponent<Camera>();
            if (cam != null && tan > 0d)
                cam.fieldOfView = (float)(2d * Math.Atan(tan) * 180d / Math.PI);
        }

        /// <summary>
        /// Reloads settings on each try and returns false when the launch transition is off,
        /// leaving the scene change to proceed unaltered.
        /// </summary>
        private bool TryStartLaunchFromBase()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition) return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            string craft = CraftName(FlightDriver.newShipToLoadPath);
            if (string.IsNullOrEmpty(craft)) craft = "New vessel";

            // Without a current game, the launch is treated as coming from the VAB.
            launchFacility = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.editorFacility : EditorFacility.VAB;
            titleText = craft;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            carryValid = false;
            launchCarry = false;
            // The departing view is captured before BeginCommon, while its camera still exists;
            // BaseCarryPose can then reuse it once in flight.
            CaptureBaseView(home);

            Log.Info("launching " + craft + " (" + launchFacility.ToString() + ") to " + FlightDriver.LaunchSiteName + " from the "
                + (HighLogic.LoadedScene == GameScenes.SPACECENTER ? "Space Center" : "Tracking Station"));
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, GameScenes.FLIGHT, Kind.Launch);
            return true;
        }

        /// <summary>
        /// Returns null for any other mode, and TryStartQuit then declines to run a transition.
        /// </summary>
        private static string ModeName(Game g)
        {
            switch (g.Mode)
            {
                case Game.Modes.CAREER:
                    return "Career";
                case Game.Modes.SCIENCE_SANDBOX:
                    return "Science";
                case Game.Modes.SANDBOX:
                    return "Sandbox";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Needs settings enabled, a game with a known mode and a home body. It then picks a
        /// camera-driven departure for the current scene, or falls back to a static one.
        /// </summary>
        private bool TryStartQuit()
        {
            S = Settings.Load();
            if (!S.enabled || !S.mainMenuTransition) return false;

            Game game = HighLogic.CurrentGame;
            if (game == null) return false;
            string mode = ModeName(game);
            if (mode == null) return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return false;

            string save = HighLogic.SaveFolder;
            // The save name falls back to the game title and then to a fixed name.
            if (string.IsNullOrEmpty(save)) save = game.Title;
            if (string.IsNullOrEmpty(save)) save = "Kerbal Space Program";
            string date = SafeDate();

            titleText = "Leaving " + save;
            // The separator is added only when a date is available.
            detailText = mode + (string.IsNullOrEmpty(date) ? "" : "   ·   " + date);
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            carryValid = false;
            travelBody = home;
            travelCenter = null;

            switch (HighLogic.LoadedScene)
            {
                case GameScenes.FLIGHT:
                {
                    Vessel vessel = FlightGlobals.ActiveVessel;
                    FlightCamera fc = FlightCamera.fetch;
                    // The pull-back from flight needs the vessel, its body, the flight camera's
                    // pivot and the scaled camera all present; otherwise the static fallback runs.
                    if (vessel != null && vessel.mainBody != null && fc != null
                        && fc.GetPivot() != null && ScaledCamera.Instance != null)
                    {
                        travelBody = vessel.mainBody;
                        pullBack = true;
                        Log.Info("quitting to the main menu from " + vessel.vesselName);
                        BeginFromFlight(vessel, fc, GameScenes.MAINMENU, Kind.ToMainMenu);
                        return true;
                    }
                    break;
                }
                case GameScenes.SPACECENTER:
                {
                    if (FlightCamera.fetch != null && ScaledCamera.Instance != null)
                    {
                        pullBack = true;
                        Log.Info("quitting to the main menu from the Space Center");
                        BeginFromKscCamera(GameScenes.MAINMENU, Kind.ToMainMenu);
                        return true;
                    }
                    break;
                }
                case GameScenes.TRACKSTATION:
                {
                    PlanetariumCamera pc = PlanetariumCamera.fetch;
                    if (pc != null && ScaledCamera.Instance != null)
                    {
                        PlanetariumRig rig = new PlanetariumRig(S, pc);
                        // The start point is taken once, in local space. The liveness check stops
                        // the transition if the planetarium camera is destroyed.
                        Vector3d start = ScaledSpace.ScaledToLocalSpace((Vector3d)pc.transform.position);
                        pullBack = true;
                        Log.Info("quitting to the main menu from the Tracking Station");
                        BeginCommon(rig, () => start, () => pc != null, NearestBody(start, home), 10d, false, GameScenes.MAINMENU, Kind.ToMainMenu);
                        return true;
                    }
                    break;
                }
            }

            // Reached when the scene is none of the three, or its cameras are missing: the
            // transition departs with no camera motion.
            staticDepart = true;
            Log.Info("quitting to the main menu from the " + HighLogic.LoadedScene.ToString());
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, GameScenes.MAINMENU, Kind.ToMainMenu);
            return true;
        }

        /// <summary>
        /// Looks up the facility's display name, with a fixed name as the fallback.
        /// </summary>
        private static string EditorName(EditorFacility f)
        {
            bool sph = f == EditorFacility.SPH;
            return FacilityName(Facility(sph ? "SpaceplaneHangar" : "VehicleAssemblyBuilding"),
                sph ? "Spaceplane Hangar" : "Vehicle Assembly Building");
        }

        /// <summary>
        /// The Tracking Station uses its own setting; every other target uses the editor setting.
        /// </summary>
        private bool TryStartEditorStatic(GameScenes scene, Kind k)
        {
            S = Settings.Load();
            if (!S.enabled || !(scene == GameScenes.TRACKSTATION ? S.trackingStationTransition : S.editorTransition))
                return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return false;

            if (scene == GameScenes.TRACKSTATION)
            {
                titleText = "Tracking Station";
                detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                if (pc != null)
                    AimTrackingOpening(pc, KscSite(home) - home.position, "the Space Center");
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
            // Like the launch and quit fallbacks, this departure is static, with no camera driver
            // and a zero origin.
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, scene, k);
            return true;
        }
    }
}
