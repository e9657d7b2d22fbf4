/*
 * Stand-in for TextMesh Pro, written for this plug-in: font assets built from face metrics and
 * glyphs, and the text components that keep their text, face, size and alpha. Nothing is drawn;
 * the preferred size is measured from the face's glyph advances (or, for a face without glyphs,
 * from half the font size a character).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, BottomLeft = 1025, MidlineLeft = 4097 }

    public class FaceInfo
    {
        public string Name;
        public float PointSize, Scale, LineHeight, Baseline, Ascender, CapHeight, Descender, CenterLine,
            SuperscriptOffset, SubscriptOffset, SubSize, Underline, UnderlineThickness, strikethrough,
            strikethroughThickness, Padding, AtlasWidth, AtlasHeight;
    }

    public class TMP_Glyph
    {
        public int id;
        public float x, y, width, height, xOffset, yOffset, xAdvance, scale;
    }

    public class KerningPair
    {
        public uint first, second;
        public float xOffset;
    }

    public class KerningTable
    {
        public List<KerningPair> kerningPairs = new List<KerningPair>();

        public int AddKerningPair(uint first, uint second, float offset)
        {
            if (kerningPairs.Any(p => p.first == first && p.second == second)) return -1;
            kerningPairs.Add(new KerningPair { first = first, second = second, xOffset = offset });
            return 0;
        }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public enum FontAssetTypes { None = 0, SDF = 1, Bitmap = 2 }

        public FontAssetTypes fontAssetType;
        public Texture2D atlas;
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssets;
        public FaceInfo fontInfo { get; private set; }
        public Dictionary<int, TMP_Glyph> characterDictionary { get; private set; }

        private TMP_Glyph[] glyphs = new TMP_Glyph[0];
        private KerningTable kerning = new KerningTable();

        public void AddFaceInfo(FaceInfo face) { fontInfo = face; }
        public void AddGlyphInfo(TMP_Glyph[] list) { glyphs = list; }
        public void AddKerningInfo(KerningTable table) { kerning = table; }

        /// <summary>Builds the lookup of glyphs by character code from the glyphs added.</summary>
        public void ReadFontDefinition()
        {
            characterDictionary = new Dictionary<int, TMP_Glyph>();
            foreach (TMP_Glyph g in glyphs) characterDictionary[g.id] = g;
        }

        // The advance of one character at the given size, in this face, its fallbacks or, failing
        // both, half the size.
        internal float Advance(char ch, float size)
        {
            if (characterDictionary != null && fontInfo != null && fontInfo.PointSize > 0
                && characterDictionary.TryGetValue(ch, out TMP_Glyph g))
                return g.xAdvance * size / fontInfo.PointSize;
            if (fallbackFontAssets != null)
                foreach (TMP_FontAsset f in fallbackFontAssets)
                    if (f != null && f != this && f.characterDictionary != null && f.characterDictionary.ContainsKey(ch))
                        return f.Advance(ch, size);
            return size * 0.5f;
        }

        internal float Kerning(char a, char b, float size)
        {
            if (fontInfo == null || fontInfo.PointSize <= 0) return 0f;
            KerningPair p = kerning.kerningPairs.FirstOrDefault(k => k.first == a && k.second == b);
            return p == null ? 0f : p.xOffset * size / fontInfo.PointSize;
        }

        internal float LineHeight(float size)
        {
            return fontInfo != null && fontInfo.PointSize > 0 && fontInfo.LineHeight > 0
                ? fontInfo.LineHeight * size / fontInfo.PointSize : size * 1.2f;
        }
    }

    public static class ShaderUtilities
    {
        /// <summary>Scales the weights and the outline to the gradient the material was given.</summary>
        public static void UpdateShaderRatios(Material mat)
        {
            float gradient = mat.GetFloat("_GradientScale");
            if (gradient <= 0) throw new ArgumentException("material without a gradient scale");
            float weight = Math.Max(mat.GetFloat("_WeightNormal"), mat.GetFloat("_WeightBold")) / 4f;
            float range = (gradient - 1f) / (gradient * Math.Max(1f, weight + mat.GetFloat("_FaceDilate") + 1f));
            mat.SetFloat("_ScaleRatioA", range);
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>The width of the longest line, from the face's advances and kerning.</summary>
        public float preferredWidth
        {
            get
            {
                float best = 0f;
                foreach (string line in Lines())
                {
                    float w = 0f;
                    for (int i = 0; i < line.Length; i++)
                    {
                        w += Advance(line[i]) + characterSpacing * fontSize / 100f;
                        if (i > 0 && font != null) w += font.Kerning(line[i - 1], line[i], fontSize);
                    }
                    best = Math.Max(best, w);
                }
                return best;
            }
        }

        /// <summary>The lines times the face's line height, with the extra line spacing between them.</summary>
        public float preferredHeight
        {
            get
            {
                int n = Lines().Length;
                if (n == 0) return 0f;
                float line = font != null ? font.LineHeight(fontSize) : fontSize * 1.2f;
                return n * line + (n - 1) * lineSpacing * fontSize / 100f;
            }
        }

        private string[] Lines() { return string.IsNullOrEmpty(text) ? new string[0] : text.Split('\n'); }

        private float Advance(char ch) { return font != null ? font.Advance(ch, fontSize) : fontSize * 0.5f; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
