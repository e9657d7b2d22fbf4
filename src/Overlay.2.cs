using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Seamless
{
    /// <summary>
    /// The transition's camera artwork: horizontal letter-box bars, a leader line, a vessel marker and
    /// a title plus detail line. Everything screen-space, so it appears at the same moment whatever
    /// kind of scene is beneath it.
    /// </summary>
    internal sealed class Overlay
    {
        private readonly GameObject root;
        private readonly Texture2D ringTex;
        private readonly RectTransform top, bottom, seg1, seg2, marker;
        private readonly Image seg1Img, seg2Img, markerImg;
        private readonly TextMeshProUGUI title, details, markerLabel;
        private readonly RawImage frozen;
        private Texture2D frozenTex;
        private readonly SceneLayer layer;

        /// <summary>Scales the text, leader and marker alpha; 0 hides them.</summary>
        public float TextScale = 1f;

        public Overlay(Settings s, string titleText, string detailText, string vesselName, bool persistent = false)
        {
            barFraction = s.barFraction;

            root = new GameObject("SeamlessOverlay");
            // A persistent overlay survives scene loads and stays on screen across the switch.
            // Only Destroy removes it.
            if (persistent) Object.DontDestroyOnLoad(root);
            var cv = root.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this canvas above any screen-space canvas with a lower
            // order, so the card covers the game's own UI.
            cv.sortingOrder = 32000;

            // The frozen still is drawn first, hence behind the bars and brackets painted after it.
            // On an HDR display a persistent overlay puts the still onto its own scene layer instead.
            if (persistent && SceneLayer.HdrOutput) layer = new SceneLayer(persistent: true);

            var fo = new GameObject("FrozenFrame", typeof(RectTransform));
            fo.transform.SetParent(layer != null ? layer.Parent : root.transform, false);
            if (layer != null) layer.Adopt(fo);
            frozen = fo.AddComponent<RawImage>();
            frozen.raycastTarget = false;
            // Transparent and inactive until SetFrozen supplies a texture, so an overlay without a
            // still shows only bars and text.
            frozen.color = new Color(1, 1, 1, 0);
            var fr = frozen.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            fo.SetActive(false);

            Image bar;
            top = Box("TopBar", Color.black, out bar);
            top.anchorMin = new Vector2(0, 1); top.anchorMax = new Vector2(1, 1);
            top.pivot = new Vector2(0.5f, 1); top.anchoredPosition = Vector2.zero; top.sizeDelta = new Vector2(0, 0);

            bottom = Box("BottomBar", Color.black, out bar);
            bottom.anchorMin = new Vector2(0, 0); bottom.anchorMax = new Vector2(1, 0);
            bottom.pivot = new Vector2(0.5f, 0); bottom.anchoredPosition = Vector2.zero; bottom.sizeDelta = new Vector2(0, 0);

            // Leader line. Lengths set per frame, growing from the planet out to the title.
            seg1 = Box("Leader1", Color.white, out seg1Img);
            seg1.pivot = new Vector2(0f, 0.5f);
            seg2 = Box("Leader2", Color.white, out seg2Img);
            seg2.pivot = new Vector2(0f, 0.5f);
            seg2.localRotation = Quaternion.Euler(0, 0, 45f);

            ringTex = MakeRing(64);
            marker = Box("VesselMarker", Color.white, out markerImg);
            markerImg.sprite = Sprite.Create(ringTex, new Rect(0, 0, ringTex.width, ringTex.height),
                                             new Vector2(0.5f, 0.5f));
            marker.pivot = new Vector2(0.5f, 0.5f);

            title = Text("Title", titleText, Fonts.Bold, Color.white);
            if (title.font == Fonts.GameFont()) title.fontStyle = FontStyles.Bold;
            details = Text("Details", detailText, Fonts.Medium, DetailColor);
            markerLabel = Text("VesselName", vesselName, Fonts.Medium, DetailColor);
            markerLabel.alignment = TextAlignmentOptions.MidlineLeft;
            markerLabel.rectTransform.pivot = new Vector2(0f, 0.5f);

            // One pass at construction sizes fonts and geometry before the first real frame,
            // because sizedForHeight starts at -1.
            Apply(new OverlayFrame());
        }

        public void Destroy()
        {
            if (markerImg != null) Object.Destroy(markerImg.sprite);
            if (root != null) Object.Destroy(root);
            if (layer != null) layer.Destroy();
            if (ringTex != null) Object.Destroy(ringTex);
            if (frozenTex != null) Object.Destroy(frozenTex);
        }

        /// <summary>The still held under the transition. The overlay takes ownership and frees it.</summary>
        public void SetFrozen(Texture2D tex)
        {
            // The same texture passed again is kept; a different one frees the old. Passing null
            // frees the held still and hides the image.
            if (frozenTex != null && frozenTex != tex) Object.Destroy(frozenTex);
            frozenTex = tex;
            // Keeps an unused-asset unload during a scene change from freeing the still while it
            // is still on screen.
            if (tex != null) tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            frozen.texture = tex;
            frozen.gameObject.SetActive(tex != null);
        }

        /// <summary>Starts the scene layer's capture, where the overlay has its own layer.</summary>
        public void BeginSceneCapture() { if (layer != null) layer.BeginCapture(); }

        /// <summary>Ends the under-layer pass and hands over what it rendered. Null where none ran.</summary>
        public Texture2D TakeSceneCapture() { return layer != null ? layer.TakeCapture() : null; }

        /// <summary>Whether the still is on its own layer under the game's UI.</summary>
        public bool FrozenUnderUi { get { return layer != null; } }

        /// <summary>The still's alpha as it was last drawn.</summary>
        public float LastFrozenAlpha { get; private set; }

        private readonly float barFraction;

        public void SetTexts(string titleText, string detailText)
        {
            title.text = titleText;
            details.text = detailText;
        }

        // ---------------- per-frame ----------------

        public void Apply(OverlayFrame f)
        {
            // Recorded before the text fade below, so TextScale never dims the still.
            LastFrozenAlpha = f.FrozenAlpha;

            // The text scale fades the text, the leader and the marker together.
            float textFade = Mathf.Clamp01(TextScale);
            f.TitleAlpha *= textFade;
            f.DetailAlpha *= textFade;
            f.MarkerAlpha *= textFade;
            f.Line        *= textFade;

            float W = Screen.width, H = Screen.height;

            // Geometry depends on the screen height.
            if (sizedForHeight != Screen.height) Resize(H);

            // For example, barFraction 0.1 on a 1080 px screen with Bars at 1 gives 108 px bars
            // top and bottom.
            float barH = barFraction * H * Ease(f.Bars);
            top.sizeDelta = new Vector2(0, barH);
            bottom.sizeDelta = new Vector2(0, barH);

            if (frozenTex != null)
            {
                // UVs enlarge the frame about the pivot, so the still dollies in.
                float zoom = Mathf.Max(1f, f.FrozenZoom);
                // A zoom below 1 would show past the texture's edge, so the UV window never grows
                // beyond the full image.
                float v = 1f / zoom;
                // The pivot stays fixed on screen: zoom 2 about (0.5, 0.5) gives the rect (0.25,
                // 0.25, 0.5, 0.5), the centre half doubled.
                frozen.uvRect = new Rect(f.FrozenPivot.x * (1f - v), f.FrozenPivot.y * (1f - v), v, v);
                frozen.color = new Color(1, 1, 1, Mathf.Clamp01(f.FrozenAlpha));
            }
            if (layer != null) layer.Show(frozenTex != null && f.FrozenAlpha > 0f, f.FrozenAlpha >= 1f);

            if (f.LowerThird)
            {
                // Title and detail stacked lower left, without a leader.
                SetAlpha(seg1Img, 0f);
                SetAlpha(seg2Img, 0f);

                const float dx = 0.06f;         // fraction of width
                // For example, barFraction 0.1 and H 1080 put the title baseline at 108 + 183.6 =
                // 291.6 px.
                float baseY = barFraction * H + 0.17f * H;          // clear of the bottom bar
                float slip = 0.012f * H;

                // The title is the baseline and the detail hangs below it.
                SetLowerThirdAnchors(true);

                // Each line rises by slip as its alpha eases from 0 to 1 and comes to rest at
                // baseY.
                title.rectTransform.anchoredPosition =
                    new Vector2(dx * W - 0.002f * H, baseY - slip * (1f - Ease(f.TitleAlpha)));
                title.alpha = f.TitleAlpha;

                details.rectTransform.anchoredPosition =
                    new Vector2(dx * W, baseY - 0.012f * H - slip * (1f - Ease(f.DetailAlpha)));
                details.alpha = f.DetailAlpha;

                ApplyMarker(f, H);
                // The lower-third card needs no leader geometry, so the rest of Apply is skipped.
                return;
            }
            SetLowerThirdAnchors(false);

            // Only when the planet is on screen: otherwise the leader would point at nothing.
            bool planetShown = f.PlanetOnScreen;

            float segH = Mathf.Max(2f, 0.0022f * H);
            float gap  = 0.018f * H;                   // breathing room between the planet and the line
            float L1   = 0.12f * W;                    // horizontal run out from the planet
            float L2   = 0.14f * H;                    // diagonal run up to the title
            // sin 45°, matching seg2's 45° rotation, so p is both the horizontal and the vertical
            // reach of the diagonal.
            float p    = L2 * 0.70710677f;             // horizontal distance covered by the diagonal
            float lx   = f.Planet.x + f.PlanetRadius + gap;
            float ly   = f.Planet.y;

            // Keep the whole arrangement on screen: shorten the horizontal run, never move the planet.
            float titleW = Mathf.Max(title.preferredWidth, details.preferredWidth);
            float textW  = 0.012f * H;                 // gap between line end and left edge of text
            float over   = lx + L1 + p + textW + titleW - (W - 0.02f * W);
            // Only the horizontal run gives way, and it keeps at least 2% of the width, so very
            // wide text can still run off the right edge.
            if (over > 0f) L1 = Mathf.Max(0.02f * W, L1 - over);

            // Draw-on: the leader extends from the planet first, then the diagonal from its end.
            float d1 = Mathf.Clamp01(f.Line * 2f);
            float d2 = Mathf.Clamp01(f.Line * 2f - 1f);

            seg1.anchoredPosition = new Vector2(lx, ly);
            seg1.sizeDelta = new Vector2(L1 * Ease(d1), segH);
            seg2.anchoredPosition = new Vector2(lx + L1, ly);
            seg2.sizeDelta = new Vector2(L2 * Ease(d2), segH);
            // A run not yet started is hidden outright rather than drawn at zero length.
            SetAlpha(seg1Img, planetShown && d1 > 0f ? 1f : 0f);
            SetAlpha(seg2Img, planetShown && d2 > 0f ? 1f : 0f);

            float ex = lx + L1 + p;                    // end of the diagonal
            // The diagonal rises as far as it runs across, since it sits at 45°.
            float ey = ly + p;

            // Each line slides up as it fades in.
            float detA  = planetShown ? f.DetailAlpha : 0f;
            float titA  = planetShown ? f.TitleAlpha : 0f;
            float slip2 = 0.012f * H;

            // Here the detail has a bottom-left pivot, so it sits just above the diagonal's end.
            // The title stacks above it by the detail's height.
            details.rectTransform.anchoredPosition =
                new Vector2(ex + textW, ey + 0.004f * H - slip2 * (1f - Ease(detA)));
            details.alpha = detA;

            float dh = details.preferredHeight;
            title.rectTransform.anchoredPosition =
                new Vector2(ex + textW - 0.002f * H, ey + 0.004f * H + dh + 0.004f * H - slip2 * (1f - Ease(titA)));
            title.alpha = titA;

            ApplyMarker(f, H);
        }

        private bool lowerThirdAnchors = false;

        /// <summary>Pivot and alignment for the detail, which depend on which way the lines stack.</summary>
        private void SetLowerThirdAnchors(bool on)
        {
            // Pivot and alignment change only on a switch between layouts, not on every frame.
            if (on == lowerThirdAnchors) return;
            lowerThirdAnchors = on;
            details.rectTransform.pivot = on ? new Vector2(0f, 1f) : new Vector2(0f, 0f);
            details.alignment = on ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.BottomLeft;
        }

        /// <summary>What is on screen, in words, for the logs. Cheap enough to call per frame.</summary>
        public string Describe()
        {
            var inv = CultureInfo.InvariantCulture;
            string detail = details.text ?? "";
            // Only the detail's first line goes into the log.
            int nl = detail.IndexOf('\n');
            if (nl >= 0) detail = detail.Substring(0, nl);
            return string.Format(inv, "card: title '{0}' a={1:F2} at {2} | details '{3}...' a={4:F2} at {5} " +
                                      "size {6:F0}px font {7} active={8} | screen {9}x{10}",
                ((TMP_Text)title).text, title.alpha, title.rectTransform.anchoredPosition,
                detail, details.alpha, details.rectTransform.anchoredPosition, details.fontSize,
                details.font != null ? details.font.name : "null", details.isActiveAndEnabled,
                Screen.width, Screen.height);
        }

        private void ApplyMarker(OverlayFrame f, float H)
        {
            float a = f.MarkerOnScreen ? f.MarkerAlpha : 0f;
            marker.anchoredPosition = f.Marker;
            SetAlpha(markerImg, a);
            markerLabel.rectTransform.anchoredPosition = f.Marker + new Vector2(0.018f * H, 0f);
            // The name is drawn at 85% of the ring's alpha.
            markerLabel.alpha = a * 0.85f;
        }

        private void Resize(float H)
        {
            // Runs only when the height changes, since every font and marker size scales with it.
            sizedForHeight = Screen.height;

            title.fontSize = 0.036f * H;
            title.characterSpacing = 4f;
            details.fontSize = 0.0175f * H;
            details.characterSpacing = 4f;
            details.lineSpacing = 18f;
            markerLabel.fontSize = 0.014f * H;
            markerLabel.characterSpacing = 2f;

            float marker = 0.024f * H;
            this.marker.sizeDelta = new Vector2(marker, marker);

            float W = Screen.width;
            // Full-width rects with wrapping off keep titles from breaking onto a second line.
            title.rectTransform.sizeDelta = details.rectTransform.sizeDelta = new Vector2(W, H * 0.3f);
            markerLabel.rectTransform.sizeDelta = new Vector2(W * 0.4f, 0.05f * H);
        }

        private int sizedForHeight = -1;

        // ---------------- construction and helpers ----------------

        private TextMeshProUGUI Text(string name, string s, TMP_FontAsset font, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = s;
            t.color = color;
            t.enableWordWrapping = false;
            // Bottom-left alignment against a bottom-left pivot makes anchoredPosition the text's
            // lower-left corner.
            t.alignment = TextAlignmentOptions.BottomLeft;
            t.raycastTarget = false;

            var r = t.rectTransform;
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0, 0);
            // Text starts invisible; Apply sets its alpha each frame.
            t.alpha = 0f;
            return t;
        }

        private RectTransform Box(string name, Color c, out Image img)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            // Bottom-left anchors on an overlay canvas make anchoredPosition a pixel offset from
            // the screen's lower-left corner.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0, 0);
            return rt;
        }

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color; c.a = a; g.color = c;
        }

        private static Texture2D MakeRing(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[n * n];
            // Pixel-centre midpoint, 31.5 for n = 64.
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Distance from the centre, where 1 is half the texture width.
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (n * 0.5f);
                float feather = 1.5f / (n * 0.5f);
                // A ring from 0.72 to 0.95 of the half-width, each edge softened over 1.5 px. For
                // n = 64 the feather is about 0.047.
                float a = Mathf.Clamp01((d - 0.72f) / feather + 0.5f) * Mathf.Clamp01((0.95f - d) / feather + 0.5f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            tex.SetPixels32(px);
            // Makes the texture non-readable, so the CPU copy of the pixels is released.
            tex.Apply(false, true);
            return tex;
        }

        private static readonly Color DetailColor = new Color(0.74f, 0.76f, 0.80f, 1f);   // cool, not cyan

        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Zero first and second derivatives at both ends, and Ease(0.5) is 0.5.
            return t * t * t * (t * (t * 6f - 15f) + 10f);   // quintic smoothstep
        }
    }
}
