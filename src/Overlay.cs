/*
 * Draws a transition card on a top-level screen-space canvas: black letterbox bars, an optional
 * full-screen frozen screenshot, a two-segment leader from a planet to its title and details, and
 * a ring with the vessel's name. The constructor builds every child once, hidden. The caller then
 * passes an OverlayFrame to Apply each frame, which sets sizes, positions and alphas from it, lays
 * the labels out as a lower-third card or a leader diagram, and rescales text when the screen
 * height changes. The overlay owns its canvas, ring texture, frozen texture and optional scene
 * layer, and Destroy releases them all.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Seamless
{
    internal sealed class Overlay
    {
        private readonly GameObject root;
        private readonly Texture2D ringTex;
        /// <summary>
        /// top and bottom are the letterbox bars, seg1 is the horizontal leader segment, seg2 the
        /// diagonal one, and marker the vessel ring.
        /// </summary>
        private readonly RectTransform top, bottom, seg1, seg2, marker;
        private readonly Image seg1Img, seg2Img, markerImg;
        private readonly TextMeshProUGUI title, details, markerLabel;
        private readonly RawImage frozen;            // FrozenFrame
        /// <summary>
        /// The one texture the overlay owns at a time; SetFrozen replaces it and Destroy releases
        /// the last one.
        /// </summary>
        private Texture2D frozenTex;
        private readonly SceneLayer layer;           // below-UI scene stand-in (persistent overlays only)
        private readonly float barFraction;      // settings.barFraction (bar thickness)

        /// <summary>
        /// Clamped to 0..1 in Apply and multiplied into the title, detail and marker alphas and the
        /// leader's progress, so 0 hides the card's content while the bars and frozen frame still
        /// follow the frame.
        /// </summary>
        public float TextScale = 1f;

        public Overlay(Settings s, string titleText, string detailText, string vesselName,
                       bool persistent = false)
        {
            barFraction = s.barFraction;
            root = new GameObject("SeamlessOverlay");
            // A persistent overlay survives scene loads, so it lasts until Destroy is called.
            if (persistent) UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;

            // Persistent overlays on HDR output draw the frozen frame in a layer of their own.
            if (persistent && SceneLayer.HdrOutput) layer = new SceneLayer(true);

            var frozenObj = new GameObject("FrozenFrame", typeof(RectTransform));
            // Without a layer the frozen frame is the canvas's first child, so the bars and labels
            // created after it draw over it.
            frozenObj.transform.SetParent(layer != null ? layer.Parent : root.transform, false);
            if (layer != null) layer.Adopt(frozenObj);
            frozen = frozenObj.AddComponent<RawImage>();
            frozen.raycastTarget = false;
            // Transparent until Apply sets the alpha from the frame.
            frozen.color = new Color(1, 1, 1, 0);
            var fr = frozen.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            frozenObj.SetActive(false);   // shown once SetFrozen has a texture for it

            Image dummy;
            top = Box("TopBar", Color.black, out dummy);
            top.anchorMin = new Vector2(0, 1); top.anchorMax = new Vector2(1, 1);
            top.pivot = new Vector2(0.5f, 1);
            // Zero height here; because each bar's pivot sits on its outer screen edge, Apply
            // grows it inward from the top or bottom.
            top.anchoredPosition = Vector2.zero; top.sizeDelta = new Vector2(0, 0);
            bottom = Box("BottomBar", Color.black, out dummy);
            bottom.anchorMin = new Vector2(0, 0); bottom.anchorMax = new Vector2(1, 0);
            bottom.pivot = new Vector2(0.5f, 0);
            bottom.anchoredPosition = Vector2.zero; bottom.sizeDelta = new Vector2(0, 0);

            seg1 = Box("Leader1", Color.white, out seg1Img); seg1.pivot = new Vector2(0, 0.5f);
            seg2 = Box("Leader2", Color.white, out seg2Img); seg2.pivot = new Vector2(0, 0.5f);
            // Turned 45 degrees about its left-middle pivot, so it rises up and to the right from
            // where seg1 ends.
            seg2.localRotation = Quaternion.Euler(0, 0, 45);

            ringTex = MakeRing(64);
            marker = Box("VesselMarker", Color.white, out markerImg);
            // The centre pivot makes the marker's anchoredPosition the ring's centre.
            markerImg.sprite = Sprite.Create(ringTex, new Rect(0, 0, ringTex.width, ringTex.height), new Vector2(0.5f, 0.5f));
            marker.pivot = new Vector2(0.5f, 0.5f);

            title = Text("Title", titleText, Fonts.Bold, Color.white);
            // Our face is the one with only a Regular weight, so upright bold has to be synthesised.
            if (title.font == Fonts.GameFont()) title.fontStyle = FontStyles.Bold;
            details = Text("Details", detailText, Fonts.Medium, DetailColor);
            markerLabel = Text("VesselName", vesselName, Fonts.Medium, DetailColor);
            markerLabel.alignment = TextAlignmentOptions.MidlineLeft;
            // With the pivot at its left middle, the name starts at its anchored point and is
            // centred on it vertically.
            markerLabel.rectTransform.pivot = new Vector2(0, 0.5f);

            Apply(default(OverlayFrame)); // start hidden
        }

        public void Destroy()
        {
            // Destroying the root removes every child object, but the ring sprite and the textures
            // are separate assets and the layer is released on its own.
            if (markerImg != null) UnityEngine.Object.Destroy(markerImg.sprite);
            if (root != null) UnityEngine.Object.Destroy(root);
            if (layer != null) layer.Destroy();
            if (ringTex != null) UnityEngine.Object.Destroy(ringTex);
            if (frozenTex != null) UnityEngine.Object.Destroy(frozenTex);
        }

        // The screenshot under the bars. The overlay owns the texture: it destroys the one it
        // replaces, and the last one in Destroy.
        public void SetFrozen(Texture2D tex)
        {
            // Passing the same texture again keeps it; passing null destroys the current one and
            // hides the frame.
            if (frozenTex != null && frozenTex != tex) UnityEngine.Object.Destroy(frozenTex);
            frozenTex = tex;
            // Kept from Resources.UnloadUnusedAssets while shown.
            if (tex != null) { tex.hideFlags = HideFlags.DontUnloadUnusedAsset; }
            frozen.texture = tex;
            frozen.gameObject.SetActive(tex != null);
        }

        // Scene captures through the layer; nothing without one.
        public void BeginSceneCapture() { if (layer != null) layer.BeginCapture(); }
        public Texture2D TakeSceneCapture() { return layer != null ? layer.TakeCapture() : null; }

        // Whether the frozen frame is drawn in its own layer beneath the UI.
        public bool FrozenUnderUi { get { return layer != null; } }
        /// <summary>
        /// The frame's FrozenAlpha as passed to the last Apply; TextScale does not touch it.
        /// </summary>
        public float LastFrozenAlpha { get; private set; }
        public void SetTexts(string titleText, string detailText)
        {
            title.text = titleText; details.text = detailText;
        }

        public void Apply(OverlayFrame f)
        {
            LastFrozenAlpha = f.FrozenAlpha;
            // The frame is a struct (default(OverlayFrame) is used above), so the scaling below
            // changes only this copy, not the caller's.
            float tscale = Mathf.Clamp01(TextScale);
            f.TitleAlpha *= tscale; f.DetailAlpha *= tscale;
            f.MarkerAlpha *= tscale;                     // whole-overlay slider, like text
            f.Line *= tscale;
            float w = Screen.width, h = Screen.height;
            // sizedForHeight starts at -1, so the first Apply always sizes the text, and later
            // calls resize only after the screen height changes.
            if (sizedForHeight != Screen.height) Resize(h);

            // With barFraction 0.1 on a 1080-pixel screen, Bars = 1 gives two 108-pixel bars and
            // Bars = 0.5 gives 54, since Ease(0.5) = 0.5.
            float barH = barFraction * h * Ease(f.Bars);
            top.sizeDelta = new Vector2(0, barH);
            bottom.sizeDelta = new Vector2(0, barH);
            // Zoom into the frozen frame about its pivot.
            if (frozenTex != null)
            {
                // The uv window is 1/zoom of the texture, placed so the pivot stays fixed: zoom 2
                // about (0.5, 0.5) shows the rect (0.25, 0.25, 0.5, 0.5), the centre half; about
                // (1, 1) it shows the top-right quarter. Zooms below 1 are treated as 1.
                float sc = Mathf.Max(1f, f.FrozenZoom), window = 1f / sc;
                frozen.uvRect = new Rect(f.FrozenPivot.x * (1f - window), f.FrozenPivot.y * (1f - window), window, window);
                frozen.color = new Color(1f, 1f, 1f, Mathf.Clamp01(f.FrozenAlpha));
            }
            // The layer is shown only while there is a frozen texture with positive alpha; the
            // second argument is true once the frame is fully opaque.
            if (layer != null) layer.Show(frozenTex != null && f.FrozenAlpha > 0f,
                                          f.FrozenAlpha >= 1f);

            if (f.LowerThird)
            {
                // Lower-third card: no leader lines, the labels at the lower left above the bar.
                SetAlpha(seg1Img, 0f);
                SetAlpha(seg2Img, 0f);

                // The block starts 6% of the width from the left edge and 17% of the height above
                // the bottom bar: 1080 pixels high with barFraction 0.1 gives gy = 108 + 183.6 =
                // 291.6.
                float gx = 0.06f * w, gy = barFraction * h + 0.17f * h;
                float gap = 0.012f * h;
                SetLowerThirdAnchors(true);
                // Each label rises by gap as it fades in, since Ease(alpha) goes from 0 to 1. The
                // title sits on gy, nudged 0.002h left; the details hang from their top edge
                // 0.012h below it.
                title.rectTransform.anchoredPosition = new Vector2(gx - 0.002f * h, gy - gap * (1f - Ease(f.TitleAlpha)));
                title.alpha = f.TitleAlpha;
                details.rectTransform.anchoredPosition = new Vector2(gx, gy - 0.012f * h - gap * (1f - Ease(f.DetailAlpha)));
                details.alpha = f.DetailAlpha;
                ApplyMarker(f, h);
                return;
            }
            SetLowerThirdAnchors(false);

            // Diagram
            bool vis = f.PlanetOnScreen;

            // At least 2 pixels thick, so the line stays visible on small screens.
            float leaderThick = Mathf.Max(2f, 0.0022f * h);
            float gapToPlanet = 0.018f * h;
            // The elbow, where the leader starts, is a small gap to the right of the planet's
            // edge, level with its centre.
            Vector2 elbow = new Vector2(f.Planet.x + f.PlanetRadius + gapToPlanet, f.Planet.y);
            float seg1Len = 0.12f * w, seg2Len = 0.14f * h;
            // 0.70710677 is cos 45 degrees, the horizontal and vertical extent of the diagonal
            // segment per unit length.
            float slopeComp = seg2Len * 0.70710677f;
            const float gapLine = 0.012f;

            // Clamp seg1 so the diagram and its labels stay on-screen even for bodies far to the right of centre.
            float neededWidth = elbow.x + seg1Len + slopeComp + gapLine * h + Mathf.Max(title.preferredWidth, details.preferredWidth) - (w - 0.02f * w);
            if (neededWidth > 0) seg1Len = Mathf.Max(0.02f * w, seg1Len - neededWidth);

            // The two segments are one straight leader drawn in sequence: the first half of the line's
            // progress grows the horizontal segment, the second half the diagonal.
            float seg1Lineal = Mathf.Clamp01(f.Line * 2f);
            // For example Line = 0.25 gives the horizontal half-grown and no diagonal; Line = 0.75
            // gives the horizontal full and the diagonal half-grown.
            float seg2Lineal = Mathf.Clamp01(f.Line * 2f - 1f);
            seg1.anchoredPosition = new Vector2(elbow.x, elbow.y);
            seg1.sizeDelta = new Vector2(seg1Len * Ease(seg1Lineal), leaderThick);
            seg2.anchoredPosition = new Vector2(elbow.x + seg1Len, elbow.y);
            seg2.sizeDelta = new Vector2(seg2Len * Ease(seg2Lineal), leaderThick);
            // A segment is hidden until its share of the progress starts, and both are hidden
            // while the planet is off screen.
            SetAlpha(seg1Img, vis && seg1Lineal > 0f ? 1f : 0f);
            SetAlpha(seg2Img, vis && seg2Lineal > 0f ? 1f : 0f);

            // The tip of the diagonal, where the labels start.
            Vector2 labelOrigin = new Vector2(elbow.x + seg1Len + slopeComp, elbow.y + slopeComp);
            float textAlpha = vis ? f.DetailAlpha : 0f;
            float titleAlpha = vis ? f.TitleAlpha : 0f;
            float rise = 0.012f * h;
            const float titleDetailGap = 0.004f;
            // The details' bottom edge sits a small gap above the tip; the title stacks on the
            // details' preferred height plus the same gap, so a multi-line details text pushes the
            // title up.
            details.rectTransform.anchoredPosition = new Vector2(labelOrigin.x + gapLine * h, labelOrigin.y + titleDetailGap * h - rise * (1f - Ease(textAlpha)));
            details.alpha = textAlpha;
            float detailH = details.preferredHeight;
            title.rectTransform.anchoredPosition = new Vector2(labelOrigin.x + gapLine * h - 0.002f * h,
                labelOrigin.y + titleDetailGap * h + detailH + titleDetailGap * h - rise * (1f - Ease(titleAlpha)));
            title.alpha = titleAlpha;

            ApplyMarker(f, h);
        }
        // Lower-third details hang from their top edge; diagram details sit on their bottom edge.
        private void SetLowerThirdAnchors(bool on)
        {
            // Returns early so the pivot and alignment are not reset every frame while the layout
            // stays the same.
            if (on == lowerThirdAnchors) return;
            lowerThirdAnchors = on;
            details.rectTransform.pivot = on ? new Vector2(0f, 1f) : Vector2.zero;
            details.alignment = on ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.BottomLeft;
        }

        // How the overlay is drawn right now, for the log: where the two labels are and how
        // present they are, and the size and face they were built at.
        public string Describe()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var t = details.text ?? "";
            // Only the first line of the details goes into the log.
            int cut = t.IndexOf('\n');
            if (cut >= 0) t = t.Substring(0, cut);
            return string.Format(inv,
                "card: title '{0}' a={1:F2} at {2} | details '{3}...' a={4:F2} at {5} size {6:F0}px font {7} active={8} | screen {9}x{10}",
                title.text, title.alpha, title.rectTransform.anchoredPosition,
                t, details.alpha, details.rectTransform.anchoredPosition,
                details.fontSize,
                details.font != null ? details.font.name : "null",
                details.isActiveAndEnabled,
                Screen.width, Screen.height);
        }

        private void ApplyMarker(OverlayFrame f, float H)
        {
            // When the vessel is off screen the ring and its name both go fully transparent.
            float a = f.MarkerOnScreen ? f.MarkerAlpha : 0f;
            marker.anchoredPosition = f.Marker;
            SetAlpha(markerImg, a);
            // The name sits to the right of the ring and fades with it.
            markerLabel.rectTransform.anchoredPosition = f.Marker + new Vector2(0.018f * H, 0f);
            // The name is drawn at 85% of the ring's alpha.
            markerLabel.alpha = a * 0.85f;
        }

        private bool lowerThirdAnchors;
        private int sizedForHeight = -1;

        // Keeps marker/title/details at a constant fraction of the screen height.
        private void Resize(float H)
        {
            // Records the integer screen height that Apply compares against.
            sizedForHeight = Screen.height;
            title.fontSize = 0.036f * H; title.characterSpacing = 4.0f;
            details.fontSize = 0.0175f * H; details.characterSpacing = 4.0f; details.lineSpacing = 18f;
            markerLabel.fontSize = 0.014f * H; markerLabel.characterSpacing = 2.0f;
            float size = 0.024f * H;
            marker.sizeDelta = new Vector2(size, size);
            // The label rects are screen-wide and 30% of the height with wrapping off, so where
            // the text lands depends on the pivot and alignment rather than on the rect's size.
            Vector2 wide = new Vector2(Screen.width, H * 0.3f);
            title.rectTransform.sizeDelta = wide;
            details.rectTransform.sizeDelta = wide;
            markerLabel.rectTransform.sizeDelta = new Vector2(Screen.width * 0.4f, 0.05f * H);
        }

        private RectTransform Box(string name, Color c, out Image img)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            img = go.AddComponent<Image>(); img.color = c; img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            // Bottom-left anchors and pivot make anchoredPosition the offset from the screen's
            // bottom-left corner, the frame in which Apply places everything using Screen.width
            // and Screen.height.
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = Vector2.zero;
            return rt;
        }

        private TextMeshProUGUI Text(string name, string s, TMP_FontAsset font, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = s; t.color = color;
            // Bottom-left alignment matches the bottom-left pivot, so by default text grows up and
            // to the right from its anchored point.
            t.enableWordWrapping = false; t.alignment = TextAlignmentOptions.BottomLeft;
            t.raycastTarget = false;
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = Vector2.zero;
            // Labels start invisible and appear only through Apply.
            t.alpha = 0f;
            return t;
        }

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color; c.a = a; g.color = c;
        }

        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Smootherstep, 6t^5 - 15t^4 + 10t^3, with zero slope at both ends: Ease(0.25) =
            // 0.1035, Ease(0.5) = 0.5, and input outside 0..1 is clamped first.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static readonly Color DetailColor = new Color(0.74f, 0.76f, 0.80f, 1f);

        // The vessel marker: a white ring, antialiased across 1.5 px.
        private static Texture2D MakeRing(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            var pix = new Color32[n * n];
            float cxy = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = x - cxy, dy = y - cxy;
                    // Distance from the texture centre as a fraction of half its size, so 1 at the
                    // middle of each edge.
                    float rn = Mathf.Sqrt(dx * dx + dy * dy) / (n * 0.5f);
                    const float aaPx = 1.5f;
                    float w = aaPx / (n * 0.5f);
                    // Opaque for rn between 0.72 and 0.95, with each edge blended over 1.5 pixels;
                    // for n = 64 that blend is 1.5/32 = 0.047 of rn wide on each side.
                    float a = Mathf.Clamp01((rn - 0.72f) / w + 0.5f)
                            * Mathf.Clamp01((0.95f - rn) / w + 0.5f);
                    pix[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(pix);
            // Uploaded without mipmaps, and the CPU-side pixels are freed, so the texture cannot
            // be read back afterward.
            t.Apply(false, /*makeNoLongerReadable*/ true);
            return t;
        }
    }
}
