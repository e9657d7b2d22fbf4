/*
 * Captures the orbit overlays' settings and hides them; the returned instance holds that snapshot.
 * Hide is called once, then Keep while the transition lasts, since overlays can come back on in
 * the meantime, then Restore once. Each kind of overlay is handled in its own try, so a fault with
 * one leaves the others hidden. Restore empties the lists and drops the CommNet reference, so
 * calling Restore or Keep again afterwards changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Vectrosity;

namespace Seamless
{
    // Takes the stock orbit overlays off the screen during a transition:
    // the orbit renderers' lines and icons, the patched-conic renderers,
    // and the CommNet lines. Restore puts them back as they were.
    internal sealed class OrbitLines
    {
        /// <summary>
        /// The CommNet UI found by Hide, and its enabled state, line state, whether it had a line,
        /// and whether it was shown at Hide or during Keep.
        /// </summary>
        private CommNet.CommNetUI commNet;
        private bool commNetEnabled;
        private bool commNetLine;
        private bool commNetHadLine;
        private bool commNetShown;

        // Hides the overlays and returns the state needed to restore them.
        public static OrbitLines Hide()
        {
            OrbitLines o = new OrbitLines();
            try
            {
                // Every orbit renderer, enabled or not, so none comes back
                // on with its own settings.
                foreach (OrbitRendererBase r in (OrbitRendererBase[])
                         UnityEngine.Object.FindObjectsOfTypeAll(typeof(OrbitRendererBase)))
                {
                    if (r == null) continue;
                    Entry e = new Entry();
                    e.R = r;
                    e.Mode = r.drawMode;
                    e.Icons = r.drawIcons;
                    e.Nodes = r.drawNodes;
                    // The orbit line already drawn stays on screen unless it
                    // is deactivated.
                    VectorLine vl = r.OrbitLine;
                    if (vl != null)
                    {
                        // HadLine marks that this line's active state was changed, so Restore only
                        // touches lines that Hide itself deactivated.
                        e.HadLine = true;
                        e.LineActive = vl.active;
                        vl.active = false;
                    }
                    r.drawMode = OrbitRendererBase.DrawMode.OFF;
                    r.drawIcons = OrbitRendererBase.DrawIcons.NONE;
                    r.drawNodes = false;
                    o.entries.Add(e);
                }
            }
            catch (Exception ex) { Log.Warn("hiding orbit lines: " + ex.Message); }
            // Enabled patched-conic renderers are disabled and their lines
            // cleared; one without patchRenders yet is kept pending and
            // handled once it has them.
            try
            {
                foreach (PatchedConicRenderer pr in
                         UnityEngine.Object.FindObjectsOfType<PatchedConicRenderer>())
                {
                    if (pr == null || !pr.enabled) continue;
                    // A renderer without patchRenders yet is left enabled and kept in pending;
                    // Keep hides it once its patches exist.
                    if (pr.patchRenders == null) { o.pending.Add(pr); continue; }
                    pr.enabled = false;
                    ClearPatchLines(pr);
                    o.patches.Add(pr);
                }
            }
            catch (Exception ex) { Log.Warn("hiding projected orbits: " + ex.Message); }
            // The CommNet lines, which are not drawn by the orbit renderers.
            try
            {
                CommNet.CommNetUI ui = CommNet.CommNetUI.Instance;
                if (ui != null)
                {
                    o.commNet = ui;
                    o.commNetEnabled = ui.enabled;
                    ui.enabled = false;
                    VectorLine vl = ui.Line;
                    if (vl != null)
                    {
                        o.commNetHadLine = true;
                        o.commNetLine = vl.active;
                        vl.active = false;
                    }
                    // If the isShown field is not found, the UI counts as not shown and is neither
                    // hidden here nor shown again by Restore.
                    o.commNetShown = CommNetShownField != null
                        && (bool)CommNetShownField.GetValue(ui);
                    // Hide is called only when the UI was shown, so the Show in Restore always
                    // follows a real Hide.
                    if (o.commNetShown) ui.Hide();
                }
            }
            catch { }
            return o;
        }

        // Takes down the lines a patched-conic renderer has already drawn,
        // for its orbit patches and its flight-plan patches.
        private static void ClearPatchLines(PatchedConicRenderer pr)
        {
            try
            {
                if (pr.patchRenders != null)
                {
                    // Each DestroyVector call has its own try, so one failing patch does not stop
                    // the rest from being cleared.
                    foreach (PatchRendering p in pr.patchRenders) { try { p.DestroyVector(); } catch { } }
                }
                if (pr.flightPlanRenders != null)
                {
                    foreach (PatchRendering p in pr.flightPlanRenders) { try { p.DestroyVector(); } catch { } }
                }
            }
            catch { }
        }

        // Keeps the overlays hidden: reapplies the hidden settings, moves
        // pending renderers that now have patches over, and hides any that
        // came back on.
        public void Keep()
        {
            foreach (Entry e in entries)
            {
                OrbitRendererBase r = e.R;
                // Renderers destroyed since Hide compare equal to null under Unity and are
                // skipped.
                if (r == null) continue;
                if (r.drawMode != OrbitRendererBase.DrawMode.OFF) r.drawMode = OrbitRendererBase.DrawMode.OFF;
                if (r.drawIcons != OrbitRendererBase.DrawIcons.NONE) r.drawIcons = OrbitRendererBase.DrawIcons.NONE;
                r.drawNodes = false;
            }
            // The loop runs backwards so RemoveAt does not skip items. Destroyed renderers are
            // dropped, those still without patches stay pending, and those with patches move to
            // patches and are hidden by the loop below in the same call.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                PatchedConicRenderer pr = pending[i];
                if (pr == null) { pending.RemoveAt(i); continue; }
                if (pr.patchRenders == null) continue;
                pending.RemoveAt(i);
                patches.Add(pr);
            }
            foreach (PatchedConicRenderer pr in patches)
            {
                // Renderers that are still disabled are skipped, so lines are cleared again only
                // when a renderer has turned itself back on.
                if (pr == null || !pr.enabled) continue;
                pr.enabled = false;
                ClearPatchLines(pr);
            }
            // Hide the CommNet UI again if it was shown meanwhile.
            try
            {
                if (commNet != null && CommNetShownField != null
                    && (bool)CommNetShownField.GetValue(commNet))
                {
                    // Set here as well as in Hide, so Restore shows the UI even when it was first
                    // shown after Hide.
                    commNetShown = true;
                    commNet.Hide();
                }
            }
            catch { }
        }

        // Puts the overlays back as they were.
        public void Restore()
        {
            // Line visibility is restored only in the Tracking Station or map view; elsewhere the
            // saved draw settings come back but the lines stay inactive.
            bool inMap = HighLogic.LoadedScene == GameScenes.TRACKSTATION || MapView.MapIsEnabled;
            foreach (Entry e in entries)
            {
                OrbitRendererBase r = e.R;
                if (r == null) continue;
                try
                {
                    r.drawMode = e.Mode;
                    r.drawIcons = e.Icons;
                    r.drawNodes = e.Nodes;
                    if (e.HadLine && inMap && r.OrbitLine != null) r.OrbitLine.active = e.LineActive;
                }
                catch { }
            }
            // The entries list is emptied so that a second Restore finds nothing to put back.
            entries.Clear();
            foreach (PatchedConicRenderer pr in patches)
            {
                // Only renderers that were enabled at Hide, or pending ones picked up later, are
                // ever in this list, so enabling them restores their earlier state. Renderers left
                // in pending were never disabled and are only dropped.
                try { if (pr != null) pr.enabled = true; } catch { }
            }
            patches.Clear();
            pending.Clear();
            // Put the CommNet UI's enabled state, icons and line back.
            try
            {
                if (commNet != null)
                {
                    commNet.enabled = commNetEnabled;
                    if (commNetShown) commNet.Show();
                    if (commNetHadLine && inMap && commNet.Line != null) commNet.Line.active = commNetLine;
                }
            }
            catch { }
            // Dropping the reference makes Keep and a second Restore leave CommNet alone.
            commNet = null;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<PatchedConicRenderer> patches = new List<PatchedConicRenderer>();
        private readonly List<PatchedConicRenderer> pending = new List<PatchedConicRenderer>();

        // CommNetUI's shown state, read through its backing field.
        private static readonly FieldInfo CommNetShownField =
            typeof(CommNet.CommNetUI).GetField("isShown",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// A value type: each Entry is filled in completely before it is added, and Keep and
        /// Restore only read the stored copies.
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
    }
}
