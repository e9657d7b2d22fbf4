/*
 * Hides the game's orbit drawing while a transition runs and puts it back afterwards. Hide()
 * records each orbit renderer's drawing settings, each enabled projected orbit renderer and the
 * CommNet overlay's state, turns them off, and returns an instance holding that record. Keep()
 * must be called repeatedly during the transition to switch off again whatever the game turns back
 * on and to take in projected orbit renderers whose patches appear later. Restore() puts the
 * recorded state back and empties the record. Each group is wrapped in its own try, so a failure
 * in one leaves the others working.
 */
using System.Collections.Generic;
using System.Reflection;
using Vectrosity;

namespace Seamless
{
    // Orbit lines, projected orbit patches and the CommNet line are hidden while a
    // transition runs and put back as it ends.
    internal sealed class OrbitLines
    {
        /// <summary>
        /// One orbit renderer's settings as Hide found them; HadLine tells a missing line from an
        /// inactive one, so Restore only touches lines that existed.
        /// </summary>
        private struct Entry
        {
            public OrbitRendererBase R;
            public OrbitRendererBase.DrawMode Mode;
            public OrbitRendererBase.DrawIcons Icons;
            public bool Nodes;
            public bool HadLine;
            public bool LineActive;
        }
        private readonly List<Entry> entries = new List<Entry>();

        // Projected orbit renderers that were switched off.
        private readonly List<PatchedConicRenderer> patches = new List<PatchedConicRenderer>();

        // Renderers whose patches were not built yet; they are switched off once they are.
        private readonly List<PatchedConicRenderer> pending = new List<PatchedConicRenderer>();

        private CommNet.CommNetUI commNet;
        private bool commNetEnabled;
        private bool commNetLine;
        private bool commNetHadLine;
        private bool commNetShown;
        /// <summary>
        /// isShown is read by reflection; if the field is not found, the overlay is treated as not
        /// shown and is never hidden or shown again.
        /// </summary>
        private static readonly FieldInfo CommNetShownField =
            typeof(CommNet.CommNetUI).GetField("isShown",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static OrbitLines Hide()
        {
            OrbitLines o = new OrbitLines();
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, unlike the FindObjectsOfType
                // call used for projected orbits below.
                foreach (OrbitRendererBase r in UnityEngine.Object.FindObjectsOfTypeAll(typeof(OrbitRendererBase)))
                {
                    if (r == null)
                        continue;
                    Entry e = new Entry { R = r, Mode = r.drawMode, Icons = r.drawIcons, Nodes = r.drawNodes };
                    VectorLine line = r.OrbitLine;
                    if (line != null)
                    {
                        e.HadLine = true;
                        e.LineActive = line.active;
                        // The line's earlier active flag is kept in the entry before it is
                        // switched off.
                        line.active = false;
                    }
                    r.drawMode = OrbitRendererBase.DrawMode.OFF;
                    r.drawIcons = OrbitRendererBase.DrawIcons.NONE;
                    r.drawNodes = false;
                    o.entries.Add(e);
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("hiding orbit lines: " + e.Message);
            }

            try
            {
                foreach (PatchedConicRenderer pr in UnityEngine.Object.FindObjectsOfType<PatchedConicRenderer>())
                {
                    // Renderers already disabled are skipped, so Restore never enables one that
                    // was off before the transition.
                    if (pr == null || !pr.enabled)
                        continue;
                    // With no patches built yet there is nothing to clear; Keep moves the renderer
                    // to patches once they exist.
                    if (pr.patchRenders == null)
                    {
                        o.pending.Add(pr);
                        continue;
                    }
                    // Besides disabling the renderer, its already drawn vectors are destroyed.
                    pr.enabled = false;
                    ClearPatchLines(pr);
                    o.patches.Add(pr);
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("hiding projected orbits: " + e.Message);
            }

            // CommNet's line and overlay: remember their state so it can be restored.
            try
            {
                CommNet.CommNetUI ui = CommNet.CommNetUI.Instance;
                if (ui != null)
                {
                    o.commNet = ui;
                    o.commNetEnabled = ui.enabled;
                    ui.enabled = false;
                    VectorLine line = ui.Line;
                    if (line != null)
                    {
                        o.commNetHadLine = true;
                        o.commNetLine = line.active;
                        line.active = false;
                    }
                    // Hide() is called only when the overlay is up, and the flag makes Restore
                    // call Show() only in that case.
                    o.commNetShown = CommNetShownField != null && (bool)CommNetShownField.GetValue(ui);
                    if (o.commNetShown)
                        ui.Hide();
                }
            }
            catch { }

            return o;
        }

        // Destroys the drawn vectors of the renderer's patches and flight plan.
        private static void ClearPatchLines(PatchedConicRenderer pr)
        {
            try
            {
                if (pr.patchRenders != null)
                    foreach (PatchRendering pp in pr.patchRenders)
                    {
                        // Each vector is destroyed in its own try so one failure does not stop the
                        // rest.
                        try { pp.DestroyVector(); } catch { }
                    }
                if (pr.flightPlanRenders != null)
                    foreach (PatchRendering pp in pr.flightPlanRenders)
                    {
                        try { pp.DestroyVector(); } catch { }
                    }
            }
            catch { }
        }

        // Called while a transition is in progress: the game's own per frame updates
        // re-enable the lines.
        public void Keep()
        {
            // drawMode and drawIcons are assigned only when they differ; drawNodes is forced off
            // every call.
            foreach (Entry e in entries)
            {
                OrbitRendererBase r = e.R;
                if (r == null)
                    continue;
                if (r.drawMode != OrbitRendererBase.DrawMode.OFF)
                    r.drawMode = OrbitRendererBase.DrawMode.OFF;
                if (r.drawIcons != OrbitRendererBase.DrawIcons.NONE)
                    r.drawIcons = OrbitRendererBase.DrawIcons.NONE;
                r.drawNodes = false;
            }
            // Walks backwards so RemoveAt does not skip the next element; renderers destroyed in
            // the meantime are dropped.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                PatchedConicRenderer pr = pending[i];
                if (pr == null)
                {
                    pending.RemoveAt(i);
                    continue;
                }
                if (pr.patchRenders == null)
                    continue;
                pending.RemoveAt(i);
                patches.Add(pr);
            }
            // Catches renderers the game re-enabled and those just moved from pending, disabling
            // them and clearing their lines again.
            foreach (PatchedConicRenderer pr in patches)
            {
                if (pr != null && pr.enabled)
                {
                    pr.enabled = false;
                    ClearPatchLines(pr);
                }
            }
            try
            {
                // If the overlay was shown during the transition, it is hidden again and marked so
                // Restore brings it back.
                if (commNet != null && CommNetShownField != null && (bool)CommNetShownField.GetValue(commNet))
                {
                    commNetShown = true;
                    commNet.Hide();
                }
            }
            catch { }
        }

        // Called as the transition ends. Drawing settings are restored everywhere; the
        // lines themselves are reactivated only in the tracking station or with the map open.
        public void Restore()
        {
            // Line activity is restored only where orbit lines are displayed: the tracking station
            // or an open map.
            bool overlays = HighLogic.LoadedScene == GameScenes.TRACKSTATION || MapView.MapIsEnabled;
            foreach (Entry e in entries)
            {
                OrbitRendererBase r = e.R;
                if (r == null)
                    continue;
                try
                {
                    r.drawMode = e.Mode;
                    r.drawIcons = e.Icons;
                    r.drawNodes = e.Nodes;
                    // Outside those views the lines stay inactive even if they were active at
                    // Hide.
                    if (e.HadLine && overlays && r.OrbitLine != null)
                        r.OrbitLine.active = e.LineActive;
                }
                catch { }
            }
            // Clearing the record makes a second Restore call leave the renderers alone.
            entries.Clear();
            foreach (PatchedConicRenderer pr in patches)
            {
                // Every renderer in this list was enabled when Hide or Keep took it, so enabling
                // restores its state.
                try { if (pr != null) pr.enabled = true; } catch { }
            }
            patches.Clear();
            // Pending renderers were never disabled, so they are only forgotten.
            pending.Clear();
            try
            {
                if (commNet != null)
                {
                    commNet.enabled = commNetEnabled;
                    if (commNetShown)
                        commNet.Show();
                    if (commNetHadLine && overlays && commNet.Line != null)
                        commNet.Line.active = commNetLine;
                }
            }
            catch { }
            // Dropping the reference makes a second Restore skip CommNet.
            commNet = null;
        }
    }
}
